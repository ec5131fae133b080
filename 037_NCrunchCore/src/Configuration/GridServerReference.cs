/*
 * Immutable, serializable description of a grid server connection: address, access key, whether
 * TLS is used and an optional public key hash. It converts to and from a '>'-separated string and
 * compares by all four values.
 */
using System;
using nCrunch.Core.Grid;
using nCrunch.Core.Grid.Connectivity;

namespace nCrunch.Core.Configuration
{
    [Serializable]
    public class GridServerReference
    {
        /// <summary>
        /// Accepts two parts, "address&gt;key", meaning TLS with no hash, or four parts,
        /// "address&gt;key&gt;TLS|Unencrypted&gt;hash". ToString always writes four parts; with no
        /// hash the last part is empty, and the constructor turns it back into null, so the string
        /// round-trips. Any other part count or mode word throws FormatException.
        /// </summary>
        public static GridServerReference FromString(string str)
        {
            var split = str.Split('>');

            if (split.Length == 2)
            {
                return new GridServerReference(GridAddress.FromString(split[0]), split[1], true, null);
            }

            if (split.Length != 4 || (split[2] != "TLS" && split[2] != "Unencrypted"))
                throw new FormatException("Invalid grid server connection settings.");

            return new GridServerReference(GridAddress.FromString(split[0]), split[1], split[2] == "TLS", split[3]);
        }

        private bool _encryptionDisabled;
        
        public GridServerReference(GridAddress address, string accessKey, bool useEncryption = true, string publicKeyHash = null)
        {
            Address = address;
            AccessKey = accessKey;
            _encryptionDisabled = !useEncryption;
            // Empty hashes are stored as null and not validated; non-empty ones go to
            // ValidatePublicKeyHash.
            PublicKeyHash = string.IsNullOrEmpty(publicKeyHash) ? null : publicKeyHash;

            if (!string.IsNullOrEmpty(publicKeyHash))
            {
                GridConnectionInvitation.ValidatePublicKeyHash(publicKeyHash);
            }
        }

        public string AccessKey { get; private set; }
        public GridAddress Address { get; private set; }
        public string PublicKeyHash { get; private set; }

        public bool UseEncryption
        {
            get { return !_encryptionDisabled; }
        }

        public override string ToString()
        {
            return Address + ">" + AccessKey + ">" + (UseEncryption ? "TLS" : "Unencrypted") + ">" + PublicKeyHash;
        }

        protected bool Equals(GridServerReference other)
        {
            return string.Equals(AccessKey, other.AccessKey) && Equals(Address, other.Address) && UseEncryption == other.UseEncryption && string.Equals(PublicKeyHash, other.PublicKeyHash);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;
            return Equals((GridServerReference)obj);
        }

        /// <summary>
        /// XORs together the host (hashed case-insensitively), the port, the key, the encryption
        /// flag and the hash. A null key or hash is hashed as an empty string.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = StringComparer.CurrentCultureIgnoreCase.GetHashCode(Address.HostOrIp);
            hashCode ^= Address.Port.GetHashCode();
            hashCode ^= (AccessKey ?? string.Empty).GetHashCode();
            hashCode ^= UseEncryption.GetHashCode();
            hashCode ^= (PublicKeyHash ?? string.Empty).GetHashCode();

            return hashCode;
        }
    }
}

using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace nCrunch.Core.Grid.Connectivity
{
    /// <summary>Describes a single grid node connection invitation</summary>
    public class GridConnectionInvitation
    {
        /// <summary>
        /// Bumping the version segment makes every previously issued invitation fail the prefix
        /// check in Parse.
        /// </summary>
        private const string _prefix = "ncrunch-grid://v3/";

        /// <summary>Initialises a new instance of the <see cref="GridConnectionInvitation"/> class</summary>
        /// <param name="address">Provides the grid node address</param>
        /// <param name="publicKeyHash">Provides a hash of the grid node's TLS public key</param>
        /// <param name="accessKey">Provides the access key required to establish a connection</param>
        /// <param name="useEncryption">Provides a value indicating whether supported grid connections should be encrypted</param>
        public GridConnectionInvitation(GridAddress address, string publicKeyHash, string accessKey, bool useEncryption)
        {
            // The address fields are joined with newlines in ToString, so a newline in the host
            // would shift every later field; CR, '>' and NUL are refused as well, and 255 bounds
            // the host length.
            if (address == null || address.Port == 0 || string.IsNullOrEmpty(address.HostOrIp) || address.HostOrIp.Length > 255 || address.HostOrIp.IndexOfAny(new[] { '\r', '\n', '>', '\0' }) >= 0)
                throw new FormatException("The invitation must contain a valid node address and port.");
            ValidatePublicKeyHash(publicKeyHash);
            Address = address;
            PublicKeyHash = publicKeyHash;
            ValidateAccessKey(accessKey);
            AccessKey = accessKey;
            UseEncryption = useEncryption;
        }

        /// <summary>Gets the address of the grid node</summary>
        public GridAddress Address { get; private set; }

        /// <summary>Gets the TLS public key hash of the grid node</summary>
        public string PublicKeyHash { get; private set; }

        /// <summary>Gets the access key for the grid node</summary>
        public string AccessKey { get; private set; }

        /// <summary>Gets a value indicating whether the grid connection should be encrypted</summary>
        public bool UseEncryption { get; private set; }

        /// <summary>Validates an access key</summary>
        /// <param name="accessKey">The key to validate</param>
        public static void ValidateAccessKey(string accessKey)
        {
            // 44 Base64 characters decode to exactly 32 bytes; re-encoding and comparing rejects
            // alternative spellings of the same bytes, so a key string maps to one byte value.
            if (string.IsNullOrEmpty(accessKey) || accessKey.Length != 44 || Convert.FromBase64String(accessKey).Length != 32 || Convert.ToBase64String(Convert.FromBase64String(accessKey)) != accessKey)
                throw new FormatException("The invitation must include a valid access key. Copy a new invitation from the node.");
        }

        /// <summary>Validates a grid node public key hash</summary>
        /// <param name="publicKeyHash">The hash to validate</param>
        public static void ValidatePublicKeyHash(string publicKeyHash)
        {
            // A SHA-256 digest is 32 bytes, which Base64 renders as 44 characters ending in one
            // '=' pad.
            if (string.IsNullOrEmpty(publicKeyHash) || publicKeyHash.Length != 44 || Convert.FromBase64String(publicKeyHash).Length != 32)
                throw new FormatException("Import a connection invitation from the grid node to establish its identity.");
        }

        /// <summary>Calculates a public key hash from a certificate</summary>
        /// <param name="certificate">Provides the certificate</param>
        /// <returns>The public key hash</returns>
        public static string GetPublicKeyHash(X509Certificate certificate)
        {
            // Only the public key is hashed, so a reissued certificate over the same key still
            // matches a pinned hash.
            using (var sha256 = SHA256.Create())
                return Convert.ToBase64String(sha256.ComputeHash(certificate.GetPublicKey()));
        }

        /// <summary>Parses a serialised invitation</summary>
        /// <param name="text">The serialised invitation</param>
        /// <returns>The parsed invitation</returns>
        public static GridConnectionInvitation Parse(string text)
        {
            // The 4096-character cap bounds the Base64 decode before any allocation; surrounding
            // whitespace from copy and paste is tolerated by trimming.
            if (text == null || text.Length > 4096 || !text.Trim().StartsWith(_prefix, StringComparison.Ordinal))
                throw new FormatException("Copy a new connection invitation from the grid node configuration tool, then import it here.");
            // Malformed Base64 throws FormatException here, the same type as the explicit checks.
            var parts = Encoding.UTF8.GetString(Convert.FromBase64String(text.Trim().Substring(_prefix.Length))).Split('\n');
            ushort port;
            // NumberStyles.None rejects signs, spaces and separators, and ushort limits the port
            // to 0 to 65535; port 0 is rejected later by the constructor.
            if (parts.Length != 5 || (parts[4] != "TLS" && parts[4] != "Unencrypted") || !ushort.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out port))
                throw new FormatException("The grid node connection invitation is invalid.");
            // The constructor repeats the address, hash and key validation, so Parse and direct
            // construction obey the same rules.
            return new GridConnectionInvitation(new GridAddress(parts[0], port), parts[2], parts[3], parts[4] == "TLS");
        }

        /// <inheritdoc />
        public override string ToString()
        {
            // Field order must match Parse: host, port, hash, key, mode.
            return _prefix + Convert.ToBase64String(Encoding.UTF8.GetBytes(Address.HostOrIp + "\n" + Address.Port.ToString(CultureInfo.InvariantCulture) + "\n" + PublicKeyHash + "\n" + AccessKey + "\n" + (UseEncryption ? "TLS" : "Unencrypted")));
        }
    }
}

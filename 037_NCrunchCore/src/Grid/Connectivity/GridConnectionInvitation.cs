/*
 * Encodes and decodes grid node connection invitations. An invitation is a fixed prefix followed
 * by Base64 of a UTF-8 payload with five newline-separated fields: host, port, public key hash,
 * access key, and either "TLS" or "Unencrypted". Parse checks the wrapper and the field layout,
 * then hands the values to the constructor, which validates each one. Instances built either way
 * therefore follow the same rules. ToString writes the same layout back, and GetPublicKeyHash
 * yields a hash in the form ValidatePublicKeyHash accepts.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace nCrunch.Core.Grid.Connectivity
{
	public class GridConnectionInvitation
	{
		private const string _prefix = "ncrunch-grid://v3/";

		public GridConnectionInvitation(GridAddress address, string publicKeyHash, string accessKey, bool useEncryption)
		{
			// A host containing CR or LF would add payload fields, so Parse could not read
			// ToString's output back.
			if (address == null || address.Port == 0 || string.IsNullOrEmpty(address.HostOrIp) || address.HostOrIp.Length > 255 || address.HostOrIp.IndexOfAny(new[] { '\r', '\n', '>', '\0' }) >= 0)
			{
				throw new FormatException("The invitation must contain a valid node address and port.");
			}

			ValidatePublicKeyHash(publicKeyHash);

			Address = address;
			PublicKeyHash = publicKeyHash;
			ValidateAccessKey(accessKey);
			AccessKey = accessKey;
			UseEncryption = useEncryption;
		}

		public GridAddress Address { get; private set; }

		public string PublicKeyHash { get; private set; }

		public string AccessKey { get; private set; }

		public bool UseEncryption { get; private set; }

		public static void ValidateAccessKey(string accessKey)
		{
			// A 32-byte key encodes to 44 Base64 characters ending in one '='. The round-trip
			// comparison rejects other spellings that decode to the same bytes. Malformed Base64
			// makes FromBase64String throw its own FormatException.
			if (string.IsNullOrEmpty(accessKey) ||
				accessKey.Length != 44 ||
				Convert.FromBase64String(accessKey).Length != 32 ||
				Convert.ToBase64String(Convert.FromBase64String(accessKey)) != accessKey)
			{
				throw new FormatException("The invitation must include a valid access key. Copy a new invitation from the node.");
			}
		}

		public static void ValidatePublicKeyHash(string publicKeyHash)
		{
			if (string.IsNullOrEmpty(publicKeyHash) ||
				publicKeyHash.Length != 44 ||
				Convert.FromBase64String(publicKeyHash).Length != 32)
			{
				throw new FormatException("Import a connection invitation from the grid node to establish its identity.");
			}
		}

		public static string GetPublicKeyHash(X509Certificate certificate)
		{
			using (var sha256 = SHA256.Create())
			{
				// SHA-256 gives 32 bytes, so the result is the 44-character form that
				// ValidatePublicKeyHash expects.
				return Convert.ToBase64String(sha256.ComputeHash(certificate.GetPublicKey()));
			}
		}

		public static GridConnectionInvitation Parse(string text)
		{
			if (text == null || text.Length > 4096 || !text.Trim().StartsWith(_prefix, StringComparison.Ordinal))
			{
				throw new FormatException("Copy a new connection invitation from the grid node configuration tool, then import it here.");
			}

			var payload = Encoding.UTF8.GetString(Convert.FromBase64String(text.Trim().Substring(_prefix.Length)));
			var parts = payload.Split('\n');
			ushort port;
			// NumberStyles.None rejects signs and whitespace. A zero port passes this check but is
			// rejected by the constructor.
			if (parts.Length != 5 || (parts[4] != "TLS" && parts[4] != "Unencrypted") || !ushort.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out port))
			{
				throw new FormatException("The grid node connection invitation is invalid.");
			}

			return new GridConnectionInvitation(new GridAddress(parts[0], port), parts[2], parts[3], parts[4] == "TLS");
		}

		public override string ToString()
		{
			var payload = Address.HostOrIp + "\n" + Address.Port.ToString(CultureInfo.InvariantCulture) + "\n" + PublicKeyHash + "\n" + AccessKey + "\n" + (UseEncryption ? "TLS" : "Unencrypted");
			return _prefix + Convert.ToBase64String(Encoding.UTF8.GetBytes(payload));
		}
	}
}

/*
 * Runs a mutual access-key handshake over a stream, optionally inside TLS. The server may wrap the
 * stream in TLS with its certificate, then sends a protocol marker and a random nonce. The client,
 * after optional TLS pinned to the invitation's public key hash, checks the marker and returns its
 * own nonce and a client proof. The server checks that proof and answers with a server proof,
 * which the client checks in turn. The read and write order in the two methods must stay mirrored,
 * and on any failure each method closes the stream before rethrowing.
 */
using System.IO;
using System.Net.Security;
using System;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace nCrunch.Core.Grid.Connectivity
{
	/// <summary>Establishes authenticated and optionally encrypted grid connections</summary>
	public class GridTransportSecurity
	{
                /// <summary>The maximum time allowed for grid transport security and access key exchange</summary>
                public const int HandshakeTimeoutMilliseconds = 10000;

		/// <summary>
		/// The server writes this marker first and the client compares it byte for byte, so a peer
		/// speaking another protocol fails at once.
		/// </summary>
		private static readonly byte[] _protocol = Encoding.ASCII.GetBytes ("NCRGRID2");
		/// <summary>
		/// Both server and client offer only TLS 1.2.
		/// </summary>
		private static SslProtocols allowedProtocols { get { return SslProtocols.Tls12; } }

		/// <summary>Authenticates an incoming grid connection</summary>
		/// <param name="stream">The connected stream</param>
		/// <param name="identity">The node identity, or null to use an unencrypted connection</param>
		/// <param name="accessKey">The expected access key</param>
		/// <returns>The authenticated stream</returns>
		public static Stream AuthenticateServer (Stream stream, X509Certificate2 identity, string accessKey)
		{
			// With a null identity the raw stream is used unencrypted; the SslStream is created
			// before the try so the catch closes it too.
			if (identity != null)
				stream = new SslStream (stream, false);
			try
			{
				// Checked inside the try so the stream is still closed when the key is missing.
				if (string.IsNullOrEmpty (accessKey)) throw new AuthenticationException ("Grid connections require an invitation access key.");
				if (identity != null) ((SslStream)stream).AuthenticateAsServer (identity, false, allowedProtocols, false);

				// A fresh nonce per connection makes proofs from earlier connections useless.
				var serverNonce = createNonce ();
				stream.Write (_protocol, 0, _protocol.Length);
				stream.Write (serverNonce, 0, serverNonce.Length);
				stream.Flush ();

				// The client nonce is read before its proof, matching the client's write order.
				var clientNonce = readExactly (stream, 32);
				var receivedProof = readExactly (stream, 32);
				if (!equal (receivedProof, createProof (accessKey, "client", serverNonce, clientNonce)))
					throw new AuthenticationException ("The grid node invitation access key is incorrect.");

				// The distinct "server" label stops the client's own proof being echoed back as
				// the server's, although the key and nonces are the same.
				var serverProof = createProof (accessKey, "server", serverNonce, clientNonce);
				stream.Write (serverProof, 0, serverProof.Length);
				stream.Flush();
				return stream;
			}
			catch
			{
				stream.Close ();
				throw;
			}
		}

		/// <summary>Authenticates an outgoing grid connection</summary>
		/// <param name="stream">The connected stream</param>
		/// <param name="useEncryption">Indicates whether encryption is enabled by the invitation</param>
		/// <param name="publicKeyHash">The expected grid node public key hash</param>
		/// <param name="accessKey">The access key included in the invitation</param>
		/// <returns>The authenticated stream</returns>
		public static Stream AuthenticateClient (Stream stream, bool useEncryption, string publicKeyHash, string accessKey)
		{
			bool identityAccepted;
			// Closed here because the closing try block further down has not been entered yet.
			if (string.IsNullOrEmpty (accessKey)) { stream.Close (); throw new AuthenticationException ("Import a new connection invitation to authorise access to the grid node."); }
			if (useEncryption)
			{
				GridConnectionInvitation.ValidatePublicKeyHash(publicKeyHash);
				// Set by the callback so the catch can tell a rejected certificate from a later
				// negotiation failure.
				identityAccepted = false;
				// The callback ignores the reported policy errors; the node is accepted only
				// through the key check, the pinned hash and the certificate's validity window.
				var ssl = new SslStream (stream, false, (sender, certificate, chain, errors) =>
				{
					if (certificate == null) return false;
					var certificate2 = new X509Certificate2 (certificate);
					try
					{
						identityAccepted = certificate2.GetKeyAlgorithm () == "1.2.840.113549.1.1.1"
							&& GridConnectionInvitation.GetPublicKeyHash (certificate2) == publicKeyHash
							&& DateTime.UtcNow >= certificate2.NotBefore.ToUniversalTime ()
							&& DateTime.UtcNow <= certificate2.NotAfter.ToUniversalTime ();
						return identityAccepted;
					}
					finally { certificate2.Reset (); }
				});
				try { ssl.AuthenticateAsClient ("NCrunch Grid Node", new X509CertificateCollection(), allowedProtocols, false); }
				catch (AuthenticationException e)
				{
					ssl.Close ();
					throw new AuthenticationException (identityAccepted ? "TLS negotiation with the grid node failed. Check that both ends use compatible NCrunch versions and encryption settings." : "The grid node identity could not be verified. If the node was replaced, obtain a new invitation through a trusted route and pair it again. Encryption was not disabled.", e);
				}
				catch { ssl.Close (); throw; }
				stream = ssl;
			}

			try
			{
				// Checking the marker first gives a clear error when only one side uses TLS.
				if (!equal (readExactly (stream, _protocol.Length), _protocol)) throw new AuthenticationException ("The remote endpoint uses an incompatible grid protocol or encryption setting. Upgrade both ends; no insecure fallback is available.");
				var serverNonce = readExactly (stream, 32);
				var clientNonce = createNonce ();
				var clientProof = createProof (accessKey, "client", serverNonce, clientNonce);
				stream.Write (clientNonce, 0, clientNonce.Length);
				stream.Write (clientProof, 0, clientProof.Length);
				stream.Flush ();
				var serverProof = readExactly (stream, 32);
				if (!equal (serverProof, createProof (accessKey, "server", serverNonce, clientNonce)))
					throw new AuthenticationException ("The grid node invitation access key is incorrect.");
				return stream;
			}
			catch
			{
				stream.Close ();
				throw;
			}
		}

		/// <summary>
		/// Returns 32 random bytes; the RNG is disposed only when it implements IDisposable.
		/// </summary>
		private static byte[] createNonce ()
		{
			var nonce = new byte[32];
			var rng = RandomNumberGenerator.Create ();
			try { rng.GetBytes (nonce); } finally { (rng as IDisposable)?.Dispose (); }
			return nonce;
		}

		/// <summary>
		/// Builds the ASCII role label followed by both nonces. For "client" the label is 22 bytes,
		/// so the HMAC input is 22 + 32 + 32 = 86 bytes; the key is the UTF-8 bytes of the access
		/// key text.
		/// </summary>
		private static byte[] createProof (string accessKey, string role, byte[] serverNonce, byte[] clientNonce)
		{
			var prefix = Encoding.ASCII.GetBytes ("NCrunch grid v2 " + role);
			var data = new byte[prefix.Length + 64];
			Buffer.BlockCopy (prefix, 0, data, 0, prefix.Length);
			Buffer.BlockCopy (serverNonce, 0, data, prefix.Length, 32);
			Buffer.BlockCopy (clientNonce, 0, data, prefix.Length + 32, 32);
			using (var hmac = new HMACSHA256 (Encoding.UTF8.GetBytes (accessKey ?? string.Empty)))
				return hmac.ComputeHash (data);
		}

		/// <summary>
		/// Loops because Read may return fewer bytes than asked; a zero read means the peer closed
		/// the stream.
		/// </summary>
		private static byte[] readExactly (Stream stream, int count)
		{
			var buffer = new byte[count];
			int position = 0;
			while (position < count)
			{
				var read = stream.Read (buffer, position, count - position);
				if (read == 0) throw new AuthenticationException ("The grid node closed the connection during authentication. Import a current invitation. Check the encryption setting and NCrunch version.");
				position += read;
			}
			return buffer;
		}

		/// <summary>
		/// ORs the XOR of every byte pair so the loop always visits every byte. Example: [1,2] vs
		/// [1,3] gives 0 then 1, so the result is false.
		/// </summary>
		private static bool equal (byte[] first, byte[] second)
		{
			if (first.Length != second.Length) return false;
			int difference = 0;
			for (int i = 0; i < first.Length; i++) difference |= first[i] ^ second[i];
			return difference == 0;
		}
	}

	/// <summary>Indicates that reconnecting is unlikely to succeed because the endpoints are incompatible</summary>
	public class IncompatibleProtocolException : Exception {}
}

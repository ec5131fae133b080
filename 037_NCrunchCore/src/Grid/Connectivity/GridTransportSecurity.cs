/*
 * Performs mutual authentication of a grid connection before any other traffic. The server
 * optionally wraps the stream in TLS with its certificate, then sends a protocol marker and a
 * 32-byte random nonce. The client can pin the server certificate by public key hash. It replies
 * with its own nonce and an HMAC-SHA256 proof keyed by the shared access key. The server checks
 * that proof and answers with its own proof, which the client checks in turn. Each side closes the
 * stream before rethrowing on any failure.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace nCrunch.Core.Grid.Connectivity {
	public class GridTransportSecurity {
		public const int HandshakeTimeoutMilliseconds = 10000;
		private static readonly byte[] _protocol = Encoding.ASCII.GetBytes("NCRGRID2");
		private static SslProtocols allowedProtocols => SslProtocols.Tls13 | SslProtocols.Tls12;

		public static Stream AuthenticateServer(Stream stream, X509Certificate2 identity, string accessKey) {
			// With no certificate, the exchange below runs over the raw stream.
			if (identity != null)
				stream = new SslStream(stream, false);
			try {
				if (String.IsNullOrEmpty(accessKey))
					throw new AuthenticationException("Grid connections require an invitation access key.");
				if (identity != null)
					((SslStream)stream).AuthenticateAsServer(identity, false, allowedProtocols, false);

				var serverNonce = createNonce();
				stream.Write(_protocol, 0, _protocol.Length);
				stream.Write(serverNonce, 0, serverNonce.Length);
				stream.Flush();

				// The client sends its 32-byte nonce first and then its 32-byte proof, so the
				// reads must happen in this order.
				var clientNonce = readExactly(stream, 32);
				if (!equal(readExactly(stream, 32), createProof(accessKey, "client", serverNonce, clientNonce)))
					throw new AuthenticationException("The grid node invitation access key is incorrect.");
				// The role string makes the server proof differ from the client proof for the same
				// pair of nonces.
				var proof = createProof(accessKey, "server", serverNonce, clientNonce);
				stream.Write(proof, 0, proof.Length);
				stream.Flush();
				return stream;
			}
			catch {
				// SslStream was created with leaveInnerStreamOpen false, so closing it also closes
				// the wrapped stream.
				stream.Close();
				throw;
			}
		}

		public static Stream AuthenticateClient(Stream stream, bool useEncryption, string publicKeyHash, string accessKey) {
			if (String.IsNullOrEmpty(accessKey)) {
				stream.Close();
				throw new AuthenticationException("Import a new connection invitation to authorise access to the grid node.");
			}

			if (useEncryption) {
				GridConnectionInvitation.ValidatePublicKeyHash(publicKeyHash);
				var identityAccepted = false;
				// The callback accepts a certificate only if three checks pass: its key algorithm
				// identifier matches, its public key hash equals the pinned value, and the current
				// UTC time lies within its validity period. Chain errors are not consulted.
				// identityAccepted lets the error message below tell an identity rejection apart
				// from a later TLS failure.
				var ssl = new SslStream(stream, false, (sender, certificate, chain, errors) => {
					if (certificate == null)
						return false;
					var cert = new X509Certificate2(certificate);
					try {
						identityAccepted =
							String.Equals(cert.GetKeyAlgorithm(), "1.2.840.113549.1.1.1", StringComparison.Ordinal) &&
							GridConnectionInvitation.GetPublicKeyHash(cert) == publicKeyHash &&
							DateTime.UtcNow >= cert.NotBefore.ToUniversalTime() && DateTime.UtcNow <= cert.NotAfter.ToUniversalTime();
						return identityAccepted;
					}
					finally {
						cert.Reset();
					}
				});
				try {
					// The host name is fixed, so acceptance of the node rests on the callback.
					ssl.AuthenticateAsClient("NCrunch Grid Node", new X509CertificateCollection(), allowedProtocols, false);
				}
				catch (AuthenticationException ex) {
					ssl.Close();
					throw new AuthenticationException(identityAccepted ?
						"TLS negotiation with the grid node failed. Check that both ends use compatible NCrunch versions and encryption settings." :
						"The grid node identity could not be verified. If the node was replaced, obtain a new invitation through a trusted route and pair it again. Encryption was not disabled.", ex);
				}
				catch {
					ssl.Close();
					throw;
				}
				stream = ssl;
			}

			try {
				// The first 8 bytes must match the marker. The variable is then reused for the
				// real nonce.
				var serverNonce = readExactly(stream, _protocol.Length);
				if (!equal(serverNonce, _protocol))
					throw new AuthenticationException("The remote endpoint uses an incompatible grid protocol or encryption setting. Upgrade both ends; no insecure fallback is available.");
				serverNonce = readExactly(stream, 32);
				var clientNonce = createNonce();
				var proof = createProof(accessKey, "client", serverNonce, clientNonce);
				stream.Write(clientNonce, 0, clientNonce.Length);
				stream.Write(proof, 0, proof.Length);
				stream.Flush();
				if (!equal(readExactly(stream, 32), createProof(accessKey, "server", serverNonce, clientNonce)))
					throw new AuthenticationException("The grid node invitation access key is incorrect.");
				return stream;
			}
			catch {
				stream.Close();
				throw;
			}
		}

		private static byte[] createNonce() {
			var nonce = new byte[32];
			using (var generator = RandomNumberGenerator.Create()) {
				generator.GetBytes(nonce);
			}
			return nonce;
		}

		private static byte[] createProof(string accessKey, string role, byte[] serverNonce, byte[] clientNonce) {
			var context = Encoding.ASCII.GetBytes("NCrunch grid v2 " + role);
			// The material is the context bytes, then the server nonce, then the client nonce. For
			// example, "NCrunch grid v2 client" is 22 bytes, so the material is 86 bytes.
			var material = new byte[context.Length + 64];
			Buffer.BlockCopy(context, 0, material, 0, context.Length);
			Buffer.BlockCopy(serverNonce, 0, material, context.Length, 32);
			Buffer.BlockCopy(clientNonce, 0, material, context.Length + 32, 32);
			using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(accessKey ?? String.Empty)))
				return hmac.ComputeHash(material);
		}

		private static byte[] readExactly(Stream stream, int count) {
			var data = new byte[count];
			var offset = 0;
			while (offset < count) {
				// Read may return fewer bytes than requested, so the loop continues until count
				// bytes arrive. A return of 0 means the stream has ended.
				var read = stream.Read(data, offset, count - offset);
				if (read == 0)
					throw new AuthenticationException("The grid node closed the connection during authentication. Import a current invitation. Check the encryption setting and NCrunch version.");
				offset += read;
			}
			return data;
		}

		private static bool equal(byte[] first, byte[] second) {
			if (first.Length != second.Length)
				return false;
			var difference = 0;
			// OR-ing the XOR of each byte pair visits every byte instead of stopping at the first
			// mismatch.
			for (var i = 0; i < first.Length; i++)
				difference |= first[i] ^ second[i];
			return difference == 0;
		}
	}
}

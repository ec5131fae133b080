/*
 * Builds the node's transport certificate from a machine-wide, non-exportable 3072-bit RSA signing
 * key in CNG, and creates that key on first use. LoadOrCreate serializes key lookup and creation
 * across processes with a global mutex. It then self-signs a new certificate around the key on
 * every call. CreateInvitation joins host and port, a hash of that certificate's public key and
 * the access key kept under the same key name into one invitation string.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using nCrunch.Core.Grid;
using nCrunch.Core.Grid.Connectivity;

namespace nCrunch.GridNode
{
    public class GridNodeIdentity
    {
        public const string DefaultKeyName = "NCrunch Grid Node Transport Identity";

        public static X509Certificate2 LoadOrCreate(string keyName)
        {
            // A null or empty name is rejected before the mutex is taken.
            if (string.IsNullOrEmpty(keyName))
                throw new ArgumentException("A node identity name is required.", "keyName");

            using (var mutex = new Mutex(false, @"Global\NCrunchGridNodeIdentityCreation"))
            {
                var gotLock = false;
                try
                {
                    try
                    {
                        gotLock = mutex.WaitOne(TimeSpan.FromSeconds(10));
                    }
                    catch (AbandonedMutexException)
                    {
                        // An abandoned mutex is still owned here, so it counts as acquired.
                        gotLock = true;
                    }

                    if (!gotLock)
                        throw new TimeoutException("Timed out while opening the grid node identity.");

                    using (var key = openOrCreateKey(keyName))
                    using (var rsa = new RSACng(key))
                    {
                        // The certificate is rebuilt on each call, so its validity dates move
                        // while its public key stays fixed for a given key name.
                        return CreateCertificate(rsa, DateTimeOffset.UtcNow);
                    }
                }
                finally
                {
                    if (gotLock)
                        mutex.ReleaseMutex();
                }
            }
        }

        private static CngKey openOrCreateKey(string keyName)
        {
            // The Exists check and the Create call run under the caller's mutex, so two processes
            // cannot both try to create the same key.
            if (CngKey.Exists(keyName, CngProvider.MicrosoftSoftwareKeyStorageProvider, CngKeyOpenOptions.MachineKey))
                return CngKey.Open(keyName, CngProvider.MicrosoftSoftwareKeyStorageProvider, CngKeyOpenOptions.MachineKey);

            var creationParameters = new CngKeyCreationParameters
                                     {
                                         Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider,
                                         KeyCreationOptions = CngKeyCreationOptions.MachineKey,
                                         ExportPolicy = CngExportPolicies.None,
                                         KeyUsage = CngKeyUsages.Signing
                                     };

            // The key size in bits, 3072, is passed to the provider through the Length property as
            // a 4-byte integer.
            creationParameters.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(3072), CngPropertyOptions.None));
            return CngKey.Create(CngAlgorithm.Rsa, keyName, creationParameters);
        }

        public static X509Certificate2 CreateCertificate(RSA key, DateTimeOffset now)
        {
            // Basic constraints mark the certificate as a non-CA end entity. Key usage is
            // restricted to digital signatures, and both extensions are critical.
            var request = new CertificateRequest("CN=NCrunch Grid Node", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                          {
                              CertificateExtensions =
                              {
                                  new X509BasicConstraintsExtension(false, false, 0, true),
                                  new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true)
                              }
                          };

            // The critical enhanced key usage limits the certificate to server authentication.
            var oidCollection = new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }; //ServerAuth
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(oidCollection, true));

            // Validity runs from one day before now to ten years after. For example, if now is
            // 10:00 on day D, notBefore is 10:00 on D-1, so a peer whose clock is up to a day
            // behind still accepts it.
            return request.CreateSelfSigned(now.AddDays(-1), now.AddYears(10));
        }

        public static string CreateInvitation(string host, ushort port, string keyName, bool useEncryption)
        {
          // Loading the certificate first makes sure the named CNG key exists before
          // GridNodeAccessKey opens it. The certificate is disposed once the string is built.
          using (var certificate = LoadOrCreate(keyName))
          return new GridConnectionInvitation(
            new GridAddress(host, port),
            GridConnectionInvitation.GetPublicKeyHash(certificate),
            GridNodeAccessKey.LoadOrCreate(keyName),
            useEncryption).ToString();
        }
    }
}

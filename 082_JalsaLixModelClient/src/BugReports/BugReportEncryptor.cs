/*
 * Encrypts a stream with a fresh random symmetric key and IV in CBC mode, and wraps only that key
 * with an RSA public key. The output holds two 4-byte lengths, the wrapped key, the IV, then the
 * ciphertext, so a holder of the matching private key can split it apart and decrypt it.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace JalsaLix.Model.Client.BugReports
{
    public class BugReportEncryptor
    {
        private const string _publicKey =
            "<RSAKeyValue><Modulus>3d3w9LuLz3kr71YF9/nS/CE3eDjxEUvbA1KnxRS5VM2pC2kAzwlkhKs2FxPM7hIqvgQpufmgjBrFsppeY1eqhE2u6vThalUgYUL3JEMIFfX5oBbZWP1ZK8QU3h7jrhV0w1mGZVgdw3i6Skxr3/fHzOOjUEGDD33EMR8zwZSSDYnge6g9HuEsXN2P64FE3n5+fAWeR+4oXNnY6xczY2oEBZA3c3VAWlgZGHw1GtIcCM88WxtQTiknA81YVVjlSyb/jNCbn5vET/PdvAKG45XhuxJtZ/Yy27zkiUD35st8fC2169Q3qC+VDyIBKYZiVj936dUCZCQTe85ZVtWofs4GMQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        private RSACryptoServiceProvider _rsa;

        public BugReportEncryptor(string publicKey = null)
        {
            _rsa = new RSACryptoServiceProvider(2048);
            // Replaces the key generated by the constructor, so the wrapped key's length follows
            // the modulus that is loaded here.
            _rsa.FromXmlString(publicKey ?? _publicKey);
        }

        public Stream EncryptReport(Stream report, int blockSize)
        {
            var managed = new RijndaelManaged();
            managed.KeySize = blockSize;
            managed.BlockSize = blockSize;
            managed.Mode = CipherMode.CBC;

            var encryptor = managed.CreateEncryptor();

            byte[] encryptedKey = _rsa.Encrypt(managed.Key, false);
            int lengthKey = encryptedKey.Length;
            var lenK = BitConverter.GetBytes(lengthKey);
            int lengthIV = managed.IV.Length;
            var lenIV = BitConverter.GetBytes(lengthIV);

            var outFile = new MemoryStream();
            // Lengths use the machine's byte order; a 2048-bit modulus and a 128-bit block give a
            // header of 4+4+256+16 = 280 bytes.
            outFile.Write(lenK, 0, 4);
            outFile.Write(lenIV, 0, 4);
            outFile.Write(encryptedKey, 0, lengthKey);
            outFile.Write(managed.IV, 0, lengthIV);

            var outStreamEncrypted = new CryptoStream(outFile, encryptor, CryptoStreamMode.Write);

            var n = 0;
            var bufferLen = managed.BlockSize/8;
            var buffer = new byte[bufferLen];

            do
            {
                n = report.Read(buffer, 0, bufferLen);
                outStreamEncrypted.Write(buffer, 0, n);
            } while (n > 0);
            
            // Pads and writes the last block, so 100 input bytes become 112 bytes of ciphertext;
            // the stream is returned positioned at its end.
            outStreamEncrypted.FlushFinalBlock();

            return outFile;
        }
    }
}

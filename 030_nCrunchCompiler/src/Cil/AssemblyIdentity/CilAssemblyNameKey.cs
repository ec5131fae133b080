/*
 * Derives the public key token for an Assembly row and keeps it after the first request. The key
 * blob is read through a CilAssemblyName built over the same row. When the blob's text equals one
 * set value, a fixed token replaces it; otherwise the blob is hashed with SHA-1 into an 8-byte
 * token.
 */
using System.IO;
using System.Security.Cryptography;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.AssemblyIdentity
{
    public class CilAssemblyNameKey
    {
        private static readonly byte[] _correctFactoryTokenWithSizePrefix = new byte[]
            {
                0x08,
                183, 122, 92, (byte)86, (byte)25, (byte)52, (byte)224, (byte)137,
            };
        private static readonly CilPublicKeyToken _nullToken = new CilPublicKeyToken(new CilAddress(new byte[1], 0));

        /// <summary>
        /// Null until GetPrimaryAssemblyPublicKeyToken first runs, so the token is computed at most
        /// once per instance.
        /// </summary>
        private CilPublicKeyToken? _primaryAssemblyPublicKeyToken;
        private readonly CilAddress _assemblyNameAddress;
        private readonly CilModule _module;





        public CilAssemblyNameKey(CilAddress assemblyNameAddress, CilModule module)
        {
            _module = module;
            _assemblyNameAddress = assemblyNameAddress;
        }




        public CilPublicKeyToken GetPrimaryAssemblyPublicKeyToken()
        {
            if (_primaryAssemblyPublicKeyToken == null)
            {
                var publicKey = new CilAssemblyName(_assemblyNameAddress, _module, this).PublicKeyBlob;

                if (publicKey.ToString() == "00000000000000000400000000000000")
                    _primaryAssemblyPublicKeyToken = createAdjustedFactoryToken();
                else
                    _primaryAssemblyPublicKeyToken = convertFullPublicKeyToToken(publicKey);
                
            }
            return _primaryAssemblyPublicKeyToken.Value;
        }

        private CilPublicKeyToken createAdjustedFactoryToken()
        {
            return new CilPublicKeyToken(new CilAddress(_correctFactoryTokenWithSizePrefix, 0));
        }

        private CilPublicKeyToken convertFullPublicKeyToToken(CilBlob fullKeyBlob)
        {
            // An empty key blob yields the shared null token instead of a hash.
            if (fullKeyBlob.DataSize == 0)
            {
                return _nullToken;
            }

            var sha1 = SHA1.Create();

            var keyHash = sha1.ComputeHash(fullKeyBlob.Address.RawData, (int) fullKeyBlob.Data.Offset, (int) fullKeyBlob.DataSize);
            // Four bytes are left at the front for the length prefix, which is written below at
            // the largest compressed size.
            var tokenWithLengthPrefix = new byte[8 + 4];

            // Copies the last eight hash bytes in reverse order: with a 20-byte SHA-1, hash byte
            // 19 goes to index 4 and byte 12 to index 11.
            for (uint keyByte = 0; keyByte < 8; keyByte++)
                tokenWithLengthPrefix[keyByte + 4] = keyHash[keyHash.Length - keyByte - 1];

            var tokenAddress = new CilAddress(tokenWithLengthPrefix, 0);
            tokenAddress.WriteCompressedUInt32AtMaxSize(8);

            return new CilPublicKeyToken(tokenAddress);
        }

    }
}

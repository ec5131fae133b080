/*
 * Views a public-key blob in place. ToString renders the bytes after its compressed length prefix
 * as hex, or a marker when that length is zero, and Set writes over those bytes.
 */
namespace nCrunch.Compiler.Cil.Tables
{
    using nCrunch.Compiler.Cil.Utility;

    public struct CilPublicKey
    {
        private CilAddress blob;
        
        public CilPublicKey(CilAddress blobAddress)
        {
            this.blob = blobAddress;
        }
        
        public override string ToString()
        {
            var length = blob.ReadCompressedUInt32();
            if (length == 0) return "[Not Signed]";
            
            var tokenStart = blob + blob.ReadCompressedUInt32Size();
            return tokenStart.ReadHexString(length);
        }
        
        public void Set(byte[] newToken)
        {
            // Writes go through a fresh cursor, so the stored blob address keeps pointing at the
            // blob's start.
            var blobStart = new CilAddress(blob.RawData, blob.Offset);
            blobStart.WriteByte(8); // Blob length.
            blobStart.Advance(1);
            
            for (var i = 0; i < newToken.Length; i++)
            {
                blobStart.WriteByte(newToken[i]);
                blobStart.Advance(1);
            }
        }
    }
}

using nCrunch.Common;

namespace nCrunch.Compiler.Cil.Utility
{
    public partial struct CilUserString
    {
        /// <summary>
        /// Adds the UTF-16 bytes of the string, without the trailing flag byte of the blob.
        /// </summary>
        public void Hash(ref FNV64 hash)
        {
            uint dataOffset;
            var size = _address.ReadBlobSize(out dataOffset) & ~1u;
            (_address + dataOffset).Hash(ref hash, (int) size);
        }
    }
}

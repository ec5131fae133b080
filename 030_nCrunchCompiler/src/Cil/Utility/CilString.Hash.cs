using nCrunch.Common;

namespace nCrunch.Compiler.Cil.Utility
{
    public partial struct CilString
    {
        /// <summary>
        /// Adds the string's bytes, so it hashes like a CilNullTerminatedString of the same text. A
        /// null string adds nothing.
        /// </summary>
        public void Hash(ref FNV64 hash)
        {
            if (IsNull)
                return;

            for (uint i = 0; i < LengthInBytes; i++)
                hash.AddToHash((Address + i).ReadByte());
        }
    }
}

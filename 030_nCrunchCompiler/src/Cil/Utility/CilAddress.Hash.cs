using nCrunch.Common;

namespace nCrunch.Compiler.Cil.Utility
{
   public partial struct CilAddress
   {
      /// <summary>
      /// Adds the given number of bytes from this address on.
      /// </summary>
      public void Hash(ref FNV64 hash, int lengthInBytes)
      {
         for (var i = 0; i < lengthInBytes; i++)
            hash.AddToHash(RawData[Offset + i]);
      }
   }
}

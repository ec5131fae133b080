/*
 * Feeds each byte before the first zero byte into the FNV hash, so an empty string adds nothing.
 */
using nCrunch.Common;

namespace nCrunch.Compiler.Cil.Utility
{
   public partial struct CilNullTerminatedString
   {
      /// <summary>
      /// Adds the bytes before the terminator.
      /// </summary>
      public void Hash(ref FNV64 hash)
      {
         // Walks a copy, so advancing leaves the string's own Address where it is.
         var address = Address;
         byte value;
         while ((value = address.ReadByte()) != 0)
         {
            hash.AddToHash(value);
            address.Advance(1);
         }
      }
   }
}

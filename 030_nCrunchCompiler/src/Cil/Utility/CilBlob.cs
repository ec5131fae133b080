/*
 * Views a blob as a compressed length prefix followed by that many data bytes. DataSize, TotalSize
 * and Data decode the prefix again on each call. For example, a prefix of 81 00 gives DataSize 256
 * and TotalSize 258, with Data two bytes past Address.
 */
namespace nCrunch.Compiler.Cil.Utility
{
   public struct CilBlob
   {
      public readonly CilAddress Address;

      #region Construction

      public CilBlob(CilAddress address)
      {
         Address = address;
      }
      #endregion

      public uint DataSize
      {
         get { return Address.ReadCompressedUInt32(); }
      }

      public uint TotalSize
      {
         get
         {
            var address = Address;
            var dataSize = address.ReadCompressedUInt32();
            var sizeInBytes = address.ReadCompressedUInt32Size();

            return dataSize + sizeInBytes;
         }
      }

      public CilAddress Data
      {
         get
         {
            // Address is a readonly field, so the cursor is advanced on a local copy; advancing
            // the field directly would act on a hidden copy.
            var address = Address;
            address.AdvanceOverCompressedUInt32();
            return address;
         }
      }

      #region Overrides of ValueType

      public override string ToString()
      {
         return Data.ReadHexString(DataSize);
      }

      #endregion
   }
}

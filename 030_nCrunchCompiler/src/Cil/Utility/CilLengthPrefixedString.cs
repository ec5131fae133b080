/*
 * Reads a string stored as a compressed byte length followed by UTF-8 bytes, with a first byte of
 * 0xFF marking null. SizeInBytes counts the prefix plus the data. LengthInBytes drops one trailing
 * zero byte. For example, 03 61 62 00 gives SizeInBytes 4, LengthInBytes 2 and "ab".
 */
using System.Text;

namespace nCrunch.Compiler.Cil.Utility
{
   public struct CilLengthPrefixedString
   {
      public readonly CilAddress Address;

      #region Construction

      public CilLengthPrefixedString(CilAddress address)
      {
         Address = address;
      }
      #endregion

      public bool IsNull
      {
         // A first byte of 0xFF would otherwise decode as a four-byte length, so every member
         // checks IsNull before trusting the prefix.
         get { return Address.ReadByte() == 0xff; }
      }

      public uint SizeInBytes
      {
         get
         {
            if (IsNull)
            {
               return 1;
            }
            return Address.ReadCompressedUInt32Size() + Address.ReadCompressedUInt32();
         }
      }

      public uint LengthInBytes
      {
         get
         {
            uint length = Address.ReadCompressedUInt32();
            uint stringStart = Address.ReadCompressedUInt32Size();
            byte[] rawData = Address.RawData;
            var startOffset = Address.Offset + stringStart;

            // The zero-length test comes first because startOffset + length - 1 would otherwise
            // point at the prefix byte.
            if (length == 0 || rawData[startOffset + length - 1] != '\0')
            {
               return length;
            }
            return length - 1;
         }
      }

      public override string ToString()
      {
         if (IsNull)
         {
            // A null marker returns a null reference, while a zero length returns string.Empty.
            return null;
         }
         var length = (int)LengthInBytes;

         if (length > 0)
         {
            var byteOffset = Address.ReadCompressedUInt32Size();
            var str = Encoding.UTF8.GetString(
               Address.RawData,
               (int)(Address.Offset + byteOffset),
               length);

            return str;
         }
         return string.Empty;
      }
   }
}

/*
 * Wraps a zero-terminated byte string, either inside an existing buffer or copied from a .NET
 * string as ASCII with a zero appended. Comparisons work byte by byte up to the terminator without
 * making a .NET string. Against a string, each char is cast to a byte; against another instance,
 * all bytes are compared up to and including the terminator. GetHashCode throws, so hashing goes
 * through GetHash. ToString decodes the bytes as UTF-8.
 */
using System.Linq;
using System.Text;
using nCrunch.Common;

namespace nCrunch.Compiler.Cil.Utility
{
   public partial struct CilNullTerminatedString
   {
      /// <summary>
      /// A single zero byte, so Empty is an empty string: IsNull is true and GetLengthInBytes is 0.
      /// </summary>
      private static readonly byte[] _emptyBuffer = new byte[1];
      public static readonly CilNullTerminatedString Empty = new CilNullTerminatedString(new CilAddress(_emptyBuffer, 0));

      public readonly CilAddress Address;
      #region Construction

      public CilNullTerminatedString(CilAddress address)
      {
         Address = address;
      }

      public CilNullTerminatedString(string str)
      {
         // Characters outside ASCII are replaced by the encoder's fallback byte, so they do not
         // survive a round trip through ToString.
         var strBytes = Encoding.ASCII.GetBytes(str);

         Address = new CilAddress(addNullTerminator(strBytes), 0);
      }
      #endregion

      private static byte[] addNullTerminator(byte[] buffer)
      {
         var bufferList = buffer.ToList();
         bufferList.Add(0);
         return bufferList.ToArray();
      }

      public override bool Equals(object obj)
      {
         // Only strings can be equal; a boxed CilNullTerminatedString gives false here, so ==
         // between two instances uses compareStrings instead.
         var str = obj as string;
         if (str == null)
         {
            return false;
         }
         var length = (uint)str.Length;

         for (uint i = 0; i < length; i ++)
         {
            var byteValue = (Address + i).ReadByte();
            // A terminator before str ends means the stored string is shorter, for example "ab"
            // stored against "abc".
            if (byteValue == '\0')
            {
               return false;
            }
            if (byteValue != (byte)str[(int)i])
            {
               return false;
            }
         }

         // After every char matches, the stored string must also end here, so "ab" does not equal
         // stored "abc".
         var byteAtTerminator = (Address + length).ReadByte();

         if (byteAtTerminator != '\0')
         {
            return false;
         }

         return true;
      }

      public uint GetLengthInBytes()
      {
         return Address.ReadNullTerminatedStringSizeInBytes();
      }

      #region Operators

      public static implicit operator CilNullTerminatedString(string str)
      {
         return new CilNullTerminatedString(str);
      }

      public static bool operator ==(CilNullTerminatedString cilString, string otherString)
      {
         return cilString.Equals(otherString);
      }

      public static bool operator !=(CilNullTerminatedString cilString, string otherString)
      {
         return !cilString.Equals(otherString);
      }
      #endregion

      public static bool operator ==(CilNullTerminatedString string1, CilNullTerminatedString string2)
      {
         return compareStrings(string1, string2);
      }

      public static bool operator !=(CilNullTerminatedString string1, CilNullTerminatedString string2)
      {
         return !compareStrings(string1, string2);
      }

      private static bool compareStrings(CilNullTerminatedString string1, CilNullTerminatedString string2)
      {
         // The same array and offset means the same bytes, so the scan is skipped.
         if (string1.Address == string2.Address)
         {
            return true;
         }

         CilAddress address = string1.Address;
         CilAddress comparisonAddress = string2.Address;

         byte byteValue;
         byte comparisonByteValue;

         do
         {
            byteValue = address.ReadByteAndAdvance();
            comparisonByteValue = comparisonAddress.ReadByteAndAdvance();

            // Checked before the loop test, so a terminator on one side only shows up as a
            // mismatch, and equal strings stop after comparing their shared zero.
            if (byteValue != comparisonByteValue)
            {
               return false;
            }
         } while (byteValue != '\0');

         return true;
      }

      public override int GetHashCode()
      {
         // Throws on every call, so instances cannot be used as keys in hashed collections;
         // GetHash gives a 64-bit value instead.
         throw new System.NotSupportedException();
      }

      public bool IsCompilerGenerated
      {
         get
         {
            // True when the name starts with any of these prefixes.
            return StartsWith("<") || StartsWith("CS$") || StartsWith("VB$") || StartsWith("_Closure$");
         }
      }

      public bool IsNull
      {
         get
         {
            // True for an empty string, meaning a zero first byte; it does not test for a missing
            // buffer.
            return Address.ReadByte() == '\0';
         }
      }

      public bool StartsWith(string str)
      {
         var length = (uint)str.Length;
         for (uint i = 0; i < length; i++)
         {
            // Stops at the terminator, so a prefix longer than the stored string gives false. An
            // empty prefix gives true.
            var byteValue = (Address + i).ReadByte();

            if (byteValue == '\0')
               return false;

            if (byteValue != (byte)str[(int)i])
               return false;
         }
         return true;
      }

      public ulong GetHash()
      {
         // Uses the same seed as CilQualifiedTypeName.GetId; Hash feeds the bytes into it.
         var hash = new FNV64(2166136261ul);
         Hash(ref hash);
         return hash.Value;
      }

      public override string ToString()
      {
         var address = Address;
         var stringSize = address.ReadNullTerminatedStringSizeInBytes();

         return Encoding.UTF8.GetString(address.RawData, (int)address.Offset, (int)stringSize);
      }
   }
}

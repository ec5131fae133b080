/*
 * Wraps a 16-byte GUID either in place inside a larger buffer or in a fresh array made from a
 * System.Guid. ToGuid rebuilds the value field by field, reading the first three fields
 * little-endian, which is the layout Guid.ToByteArray produces, so a value built from a Guid
 * round-trips. Equals compares the raw bytes of two CilGuids. ToString goes through
 * CilAddress.ReadGuid, and TryDump turns any failure into a marker string.
 */
using System;

namespace nCrunch.Compiler.Cil.Utility
{
   public struct CilGuid
   {
      public const uint Size = 16;

      private readonly CilAddress _address;

      #region Construction

      public CilGuid(CilAddress address)
      {
         _address = address;
      }

      public CilGuid(string guid)
      {
         _address = new CilAddress(new System.Guid(guid).ToByteArray(), 0);
      }

      public CilGuid(System.Guid guid)
      {
         _address = new CilAddress(guid.ToByteArray(), 0);
      }
      #endregion

      public System.Guid ToGuid()
      {
         var address = _address;
         // A local copy of the cursor is advanced so that _address, a readonly field, keeps
         // pointing at the first byte.
         var a = address.ReadUInt32AndAdvance();
         var b = address.ReadUInt16AndAdvance();
         var c = address.ReadUInt16AndAdvance();
         var d = address.ReadByteAndAdvance();
         var e = address.ReadByteAndAdvance();
         var f = address.ReadByteAndAdvance();
         var g = address.ReadByteAndAdvance();
         var h = address.ReadByteAndAdvance();
         var i = address.ReadByteAndAdvance();
         var j = address.ReadByteAndAdvance();
         var k = address.ReadByteAndAdvance();
         return new System.Guid(a, b, c, d, e, f, g, h, i, j, k);
      }

      public uint CilOffset { get { return _address.Offset; } }

      #region Operators

      public override bool Equals(object obj)
      {
         // Only another CilGuid can compare equal; a boxed System.Guid or any other object gives
         // false.
         if (obj is CilGuid)
         {
            var address = _address;
            var comparisonAddress = ((CilGuid)obj)._address;

            // Four 32-bit words cover all 16 bytes.
            for (int i = 0; i < 4; i++)
            {
               if (address.ReadUInt32AndAdvance() != comparisonAddress.ReadUInt32AndAdvance())
                  return false;
            }

            return true;
         }

         return false;
      }
      #endregion

      public string TryDump()
      {
         try
         {
            // ToString copies 16 bytes from the buffer, so a cursor too close to the end makes it
            // throw; that failure is turned into the marker below.
            return ToString();
         }
         catch
         {
            return "!!! CORRUPT !!!";
         }
      }

      #region Overrides of ValueType

      public override string ToString()
      {
         return _address.ReadGuid().ToString();
      }

      #endregion
   }
}

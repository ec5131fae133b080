/*
 * Treats a byte array plus an offset as a cursor. It reads and writes little-endian integers,
 * compressed unsigned and signed integers, opcodes, metadata tokens, GUIDs, floats and
 * zero-terminated strings at the offset. Methods without "AndAdvance" leave Offset where it was,
 * and the "AndAdvance" forms move it past the bytes they touched. Copies of the struct share one
 * array but each has its own Offset, so advancing a copy never moves the original. Goto and the
 * operators return new cursors over the same array. Two addresses are equal only when they hold
 * the same array reference and the same offset.
 */
using System;
using System.Text;
using nCrunch.Common;
using nCrunch.Compiler.Cil.FileStructure;
using nCrunch.Compiler.Cil.CecilCode;

namespace nCrunch.Compiler.Cil.Utility
{
   public partial struct CilAddress
   {
      /// <summary>
      /// Wraps a zero-length array, so IsNull is false but IsValid is false at every offset.
      /// </summary>
      public static readonly CilAddress Empty = new CilAddress(new byte[0], 0);
      /// <summary>
      /// Every copy of an address refers to this one array, so a Write through any copy is seen by
      /// all of them.
      /// </summary>
      public readonly byte[] RawData;
      /// <summary>
      /// Mutable, so calling an advancing method on a readonly field or property acts on a hidden
      /// copy and the stored Offset stays put.
      /// </summary>
      public UInt32 Offset;

      public CilAddress(byte[] assemblyRawData, UInt32 offset)
      {
         RawData = assemblyRawData;
         Offset = offset;
      }

      public bool IsNull { get { return RawData == null; } }

      public bool IsValid()
      {
         // Checks only that the byte at Offset exists, not that a multi-byte read will fit;
         // CanRead covers that.
         return Offset < RawData.Length;
      }

      /// <summary>
      /// Returns a new cursor and leaves this one unchanged, unlike Advance.
      /// </summary>
      public CilAddress Goto(UInt32 newOffset)
      {
         return new CilAddress(RawData, newOffset);
      }

      public void Advance(UInt32 numberOfBytesToAdvance)
      {
         Offset += numberOfBytesToAdvance;
      }

      public byte ReadByte()
      {
         return RawData[Offset];
      }

      public byte ReadByteAndAdvance()
      {
         return RawData[Offset++];
      }

      public SByte ReadSByte()
      {
         return (SByte)RawData[Offset];
      }

      public Int16 ReadInt16()
      {
         // BitConverter follows the host byte order, while the shift-based readers below always
         // decode little-endian.
         return BitConverter.ToInt16(RawData, (int)Offset);
      }

      public UInt64 ReadUInt64()
      {
         // Assembles bytes 0 to 3 as the low half and bytes 4 to 7 as the high half, so the buffer
         // is read as little-endian.
         UInt32 highBytes = (UInt32)(RawData[Offset + 4] | (RawData[Offset + 5] << 8) | (RawData[Offset + 6] << 16) | (RawData[Offset + 7] << 24));
         UInt32 lowBytes = (UInt32)(RawData[Offset] | (RawData[Offset + 1] << 8) | (RawData[Offset + 2] << 16) | (RawData[Offset + 3] << 24));

         return lowBytes | ((UInt64)highBytes << 32);
      }

      public void WriteByte(byte b)
      {
         RawData[Offset] = b;
      }

      public void WriteByteAndAdvance(byte b)
      {
         RawData[Offset++] = b;
      }

      public void WriteUInt32(UInt32 i)
      {
         RawData[Offset] = (byte)i;
         RawData[Offset + 1] = (byte)(i >> 8);
         RawData[Offset + 2] = (byte)(i >> 16);
         RawData[Offset + 3] = (byte)(i >> 24);
      }

      public void WriteUInt32AndAdvance(UInt32 i)
      {
         RawData[Offset++] = (byte)i;
         RawData[Offset++] = (byte)(i >> 8);
         RawData[Offset++] = (byte)(i >> 16);
         RawData[Offset++] = (byte)(i >> 24);
      }

      /// <summary>
      /// Always writes the four-byte form, so the field takes a fixed size whatever the value; for
      /// example, 5 becomes C0 00 00 05. Offset does not move.
      /// </summary>
      public void WriteCompressedUInt32AtMaxSize(UInt32 i)
      {
         RawData[Offset] = (byte)((i >> 24) | 0xC0);
         RawData[Offset + 1] = (byte)(i >> 16);
         RawData[Offset + 2] = (byte)(i >> 8);
         RawData[Offset + 3] = (byte)i;
      }

      /// <summary>
      /// Picks the shortest form: below 0x80 one byte, below 0x4000 two bytes with the top bit set
      /// (0x1234 becomes 92 34), and otherwise four bytes tagged 0xC0. Offset does not move.
      /// </summary>
      public void WriteCompressedUInt32(UInt32 value)
      {
         if (value < 0x80)
         {
            WriteByte((byte)value);
         }
         else if (value < 0x4000)
         {
            RawData[Offset] = (byte)(0x80 | (value >> 8));
            RawData[Offset + 1] = (byte)(value & 0xff);
         }
         else
         {
            RawData[Offset] = (byte)((value >> 24) | 0xC0);
            RawData[Offset + 1] = (byte)((value >> 16) & 0xff);
            RawData[Offset + 2] = (byte)((value >> 8) & 0xff);
            RawData[Offset + 3] = (byte)(value & 0xff);
         }
      }

      public void WriteCompressedUInt32AndAdvance(UInt32 value)
      {
         if (value < 0x80)
         {
            // WriteByte does not advance, so the single-byte case bumps Offset itself to match the
            // 2 and 4 bytes of the other branches.
            WriteByte((byte)value);
            Offset++;
         }
         else if (value < 0x4000)
         {
            RawData[Offset++] = (byte)(0x80 | (value >> 8));
            RawData[Offset++] = (byte)(value & 0xff);
         }
         else
         {
            RawData[Offset++] = (byte)((value >> 24) | 0xC0);
            RawData[Offset++] = (byte)((value >> 16) & 0xff);
            RawData[Offset++] = (byte)((value >> 8) & 0xff);
            RawData[Offset++] = (byte)(value & 0xff);
         }
      }

      public void WriteInt32(Int32 i)
      {
         RawData[Offset] = (byte)i;
         RawData[Offset + 1] = (byte)(i >> 8);
         RawData[Offset + 2] = (byte)(i >> 16);
         RawData[Offset + 3] = (byte)(i >> 24);
      }

      public void WriteUInt64(UInt64 i)
      {
         RawData[Offset] = (byte)i;
         RawData[Offset + 1] = (byte)(i >> 8);
         RawData[Offset + 2] = (byte)(i >> 16);
         RawData[Offset + 3] = (byte)(i >> 24);
         RawData[Offset + 4] = (byte)(i >> 32);
         RawData[Offset + 5] = (byte)(i >> 40);
         RawData[Offset + 6] = (byte)(i >> 48);
         RawData[Offset + 7] = (byte)(i >> 56);
      }

      public void WriteUInt16(UInt16 i)
      {
         RawData[Offset] = (byte)i;
         RawData[Offset + 1] = (byte)(i >> 8);
      }

      public void CopyBytes(CilAddress source, UInt32 bytesToCopy)
      {
         // Neither cursor moves; the caller must make sure both ranges lie inside their arrays.
         Array.Copy(source.RawData, source.Offset, RawData, Offset, bytesToCopy);
      }

      public void CopyBytesAndAdvance(CilAddress source, UInt32 bytesToCopy)
      {
         Array.Copy(source.RawData, source.Offset, RawData, Offset, bytesToCopy);
         Offset += bytesToCopy;
      }

      public OpCode ReadOpCode()
      {
         // Reads without moving Offset, so the caller has to step over one or two bytes
         // afterwards.
         byte thisByte = ReadByte();

         if (thisByte != 0xfe)
         {
            return OpCodes.OneByteOpCode[thisByte];
         }

         // Little-endian read puts the 0xFE prefix in the low byte, so shifting right by 8 leaves
         // the second opcode byte as the table index.
         var twoByteOpCode = ReadUInt16();
         return OpCodes.TwoBytesOpCode[twoByteOpCode >> 8];
      }

      public Int64 ReadInt64()
      {
         UInt32 highBytes = (UInt32)(RawData[Offset + 4] | (RawData[Offset + 5] << 8) | (RawData[Offset + 6] << 16) | (RawData[Offset + 7] << 24));
         UInt32 lowBytes = (UInt32)(RawData[Offset] | (RawData[Offset + 1] << 8) | (RawData[Offset + 2] << 16) | (RawData[Offset + 3] << 24));

         return lowBytes | ((Int64)highBytes << 32);
      }

      /// <summary>
      /// Reads the low three bytes of a little-endian metadata token, leaving out the table byte.
      /// </summary>
      public UInt32 ReadTableIndex()
      {
         return (uint)(RawData[Offset] | RawData[Offset + 1] << 8 | RawData[Offset + 2] << 16);
      }

      public UInt16 ReadUInt16()
      {
         return (UInt16)(RawData[Offset] | (RawData[Offset + 1] << 8));
      }

      public UInt16 ReadUInt16AndAdvance()
      {
         // C# evaluates operands left to right, so the first Offset++ supplies the low byte and
         // the second supplies the high byte.
         return (UInt16)(RawData[Offset++] | (RawData[Offset++] << 8));
      }

      public Int32 ReadInt32()
      {
         return RawData[Offset] | (RawData[Offset + 1] << 8) | (RawData[Offset + 2] << 16) | (RawData[Offset + 3] << 24);
      }

      public Int32 ReadInt32AndAdvance()
      {
         return RawData[Offset++] | (RawData[Offset++] << 8) | (RawData[Offset++] << 16) | (RawData[Offset++] << 24);
      }

      public UInt32 ReadUInt32()
      {
         return RawData[Offset] | (uint)(RawData[Offset + 1] << 8) | (uint)(RawData[Offset + 2] << 16) | (uint)(RawData[Offset + 3] << 24);
      }

      public UInt32 ReadUInt32AndAdvance()
      {
         return (uint)(RawData[Offset++] | (RawData[Offset++] << 8) | (RawData[Offset++] << 16)) | (uint)(RawData[Offset++] << 24);
      }

      public UInt64 ReadUInt64AndAdvance()
      {
         // Decodes all eight bytes from the unmoved Offset and only then advances by 8.
         var result = (ulong)((uint)(RawData[Offset + 4] | (RawData[Offset + 5] << 8) | (RawData[Offset + 6] << 16) | (RawData[Offset + 7] << 24))) << 32
            | (uint)(RawData[Offset] | (RawData[Offset + 1] << 8) | (RawData[Offset + 2] << 16) | (RawData[Offset + 3] << 24));

         Offset += 8;
         return result;
      }

      /// <summary>
      /// Has the same effect as AdvanceOverCompressedUInt32, because signed and unsigned compressed
      /// values share the same length prefix.
      /// </summary>
      public void AdvanceOverUnsignedCompressedInt32()
      {
         byte firstByte = RawData[Offset];

         if ((firstByte & 0x80) == 0)
         {
            Offset++;
         }
         else if ((firstByte & 0x40) == 0)
         {
            Offset += 2;
         }
         else
         {
            Offset += 4;
         }
      }

      /// <summary>
      /// Top bit clear means one byte. Bits 10 mean two bytes with 14 value bits, so 92 34 gives
      /// 0x1234. Bits 11 mean four bytes with 29 value bits.
      /// </summary>
      public UInt32 ReadCompressedUInt32()
      {
         var firstByte = RawData[Offset];

         if ((firstByte & 0x80) == 0)
         {
            return firstByte;
         }

         if ((firstByte & 0x40) == 0)
         {
            return (uint)(firstByte & ~0x80) << 8 | RawData[Offset + 1];
         }

         return (uint)(firstByte & ~0xc0) << 24 | (uint)RawData[Offset + 1] << 16 | (uint)(RawData[Offset + 2]) << 8 | RawData[Offset + 3];
      }

      /// <summary>
      /// The sign sits in the lowest bit of the encoded field. The value is shifted right by one,
      /// and if that bit is set the value is filled with ones above its width. For example, 0x06
      /// gives 3 and 0x7F gives 0x3F | 0xFFFFFFC0, which is -1.
      /// </summary>
      public Int32 ReadCompressedSignedInt32AndAdvance()
      {
         var firstByte = RawData[Offset];

         if ((firstByte & 0x80) == 0)
         {
            Offset++;
            var value = firstByte >> 1;

            if ((firstByte & 1) != 0)
            {
               return value | unchecked((int)0xFFFFFFFF << 6);
            }

            return value;
         }

         if ((firstByte & 0x40) == 0)
         {
            Int32 twoByteValue = (firstByte & ~0x80) << 8 | RawData[Offset + 1];
            Offset += 2;

            var value = twoByteValue >> 1;

            if ((twoByteValue & 1) != 0)
            {
               // The two-byte form carries 13 value bits after the shift, so ones are set from bit
               // 13 upward.
               return value | unchecked(0xFFFFF << 13);
            }

            return value;
         }

         Int32 fourByteValue = (firstByte & ~0xc0) << 24 | RawData[Offset + 1] << 16 | (RawData[Offset + 2]) << 8 | RawData[Offset + 3];
         Offset += 4;

         var result = fourByteValue >> 1;

         if ((fourByteValue & 1) != 0)
         {
            // The four-byte form carries 28 value bits, so only the top nibble is filled.
            return result | (0xF << 28);
         }

         return result;
      }

      public UInt32 ReadCompressedUInt32AndAdvance()
      {
         var firstByte = RawData[Offset];

         if ((firstByte & 0x80) == 0)
         {
            Offset++;
            return firstByte;
         }

         if ((firstByte & 0x40) == 0)
         {
            Int32 twoByteValue = (firstByte & ~0x80) << 8 | RawData[Offset + 1];
            Offset += 2;

            return (UInt32)twoByteValue;
         }

         Int32 fourByteValue = (firstByte & ~0xc0) << 24 | RawData[Offset + 1] << 16 | (RawData[Offset + 2]) << 8 | RawData[Offset + 3];
         Offset += 4;

         return (UInt32)fourByteValue;
      }

      /// <summary>
      /// Looks only at the first byte's tag bits, so it can size a field without decoding it;
      /// CilBlob and CilLengthPrefixedString add this to the decoded length.
      /// </summary>
      public UInt32 ReadCompressedUInt32Size()
      {
         byte firstByte = RawData[Offset];

         if ((firstByte & 0x80) == 0)
         {
            return 1;
         }

         if ((firstByte & 0x40) == 0)
         {
            return 2;
         }

         return 4;
      }

      public void AdvanceOverCompressedUInt32()
      {
         var firstByte = RawData[Offset];

         if ((firstByte & 0x80) == 0)
         {
            Offset++;
         }
         else if ((firstByte & 0x40) == 0)
         {
            Offset += 2;
         }
         else
         {
            Offset += 4;
         }
      }

      public float ReadSingle()
      {
         return BitConverter.ToSingle(RawData, (int)Offset);
      }

      public double ReadDouble()
      {
         return BitConverter.ToDouble(RawData, (int)Offset);
      }

      public string ReadHexString(UInt32 lengthInBytes)
      {
         // Writes two lowercase hex digits per byte with no separators, so bytes 0A FF give
         // "0aff"; the capacity is only a size hint.
         var str = new StringBuilder((int)lengthInBytes * 3);

         for (int i = 0; i < lengthInBytes; i++)
         {
            str.Append(RawData[Offset + i].ToString("x2"));
         }
         return str.ToString();
      }

      public CilMetadataToken ReadMetadataToken()
      {
         // Assembled little-endian, so the table-type byte is read last and ends up in the top
         // eight bits of the token.
         return new CilMetadataToken(RawData[Offset] | (uint)(RawData[Offset + 1] << 8) | (uint)(RawData[Offset + 2] << 16) | (uint)(RawData[Offset + 3] << 24));
      }

      public CilAddress ReadAddress()
      {
         // Takes the four bytes at Offset as a new offset into the same array.
         return new CilAddress(RawData, BitConverter.ToUInt32(RawData, (int)Offset));
      }

      public CilRelativeVirtualAddress ReadRelativeVirtualAddress()
      {
         return new CilRelativeVirtualAddress(BitConverter.ToUInt32(RawData, (int)Offset));
      }

      public void WriteRelativeVirtualAddress(CilRelativeVirtualAddress rva)
      {
         WriteUInt32(rva.Address);
      }

      public Guid ReadGuid()
      {
         byte[] guidData = new byte[16];
         // Uses Guid's byte-array constructor, which takes the first three fields in little-endian
         // order.
         Array.Copy(RawData, Offset, guidData, 0, 16);
         return new Guid(guidData);
      }

      public UInt32 ReadNullTerminatedStringSizeInBytes()
      {
         // Counts the bytes before the first zero, leaving the zero out. If no zero is found
         // before the array ends, the indexer throws IndexOutOfRangeException.
         UInt32 sizeInBytes = 0;

         while (true)
         {
            if (RawData[Offset + sizeInBytes] == '\0')
            {
               break;
            }

            sizeInBytes++;
         }

         return sizeInBytes;
      }

      public bool CanRead(UInt32 bytesToRead)
      {
         // The bound is inclusive, so a read that ends exactly at the end of the array passes.
         return Offset + bytesToRead <= RawData.Length;
      }

      /// <summary>
      /// Decodes like ReadCompressedUInt32 and also reports the prefix length, so the data starts
      /// at Offset + blobOffset; for example, 81 00 returns 256 with blobOffset 2.
      /// </summary>
      public UInt32 ReadBlobSize(out UInt32 blobOffset)
      {
         if ((RawData[Offset] & 0x80) == 0)
         {
            blobOffset = 1;
            return RawData[Offset];
         }
         if ((RawData[Offset] & 0x40) == 0)
         {
            blobOffset = 2;
            return (uint)((RawData[Offset] & ~0x80) << 8) | RawData[Offset + 1];
         }
         blobOffset = 4;
         return (uint)((RawData[Offset] & ~0xc0) << 24) | (uint)RawData[Offset + 1] << 16 | (uint)(RawData[Offset + 2]) << 8 | RawData[Offset + 3];
      }

      public CilAddress AlignToMultipleOf4()
      {
         return new CilAddress(RawData, Offset.AlignToMultipleOf4());
      }

      #region Operators

      public static CilAddress operator +(CilAddress address, UInt32 value)
      {
         return new CilAddress(address.RawData, address.Offset + value);
      }

      public static CilAddress operator +(CilAddress address, int value)
      {
         // Adding uint and int yields a long, so a negative value moves the cursor back before the
         // cast.
         return new CilAddress(address.RawData, (UInt32)(address.Offset + value));
      }

      public static CilAddress operator -(CilAddress address, UInt32 value)
      {
         return new CilAddress(address.RawData, address.Offset - value);
      }

      public static CilAddress operator -(CilAddress address, int value)
      {
         return new CilAddress(address.RawData, (UInt32)(address.Offset - value));
      }

      public static bool operator ==(CilAddress address1, CilAddress address2)
      {
         // Compares the arrays by reference, so equal bytes in two different arrays do not make
         // the addresses equal.
         return address1.Offset == address2.Offset && address1.RawData == address2.RawData;
      }

      public static bool operator !=(CilAddress address1, CilAddress address2)
      {
         return !(address1.Offset == address2.Offset && address1.RawData == address2.RawData);
      }
      #endregion

      public override int GetHashCode()
      {
         // Array does not override GetHashCode, so this uses the array's identity, which matches
         // the reference check in ==.
         return RawData.GetHashCode() ^ Offset.GetHashCode();
      }

      public override string ToString()
      {
         // Checked first because the format below reads RawData.Length.
         if (RawData == null)
            return "[CilAddress:NULL]";

         return "[CilAddress:" + Offset + " / " + RawData.Length + "]";
      }
   }
}

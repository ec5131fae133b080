/*
 * A growable write buffer with a cursor, Position, and a base heap size that turns buffer offsets
 * into offsets within a larger heap. Every write method checks capacity through
 * ensureBufferCanFitExtraBytes before writing and advances Position. Fixed-width integers are
 * written least significant byte first. The compressed unsigned and signed encodings are written
 * big-endian with tag bits in the top byte. WriteLengthPrefixedBlobReturningHeapOffset reserves a
 * length slot, lets a callback write the blob, then patches the length in.
 */
using System;
using nCrunch.Common;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Manipulation
{
    public class CilManipulationBuffer
    {
        /// <summary>
        /// Buffer can be replaced by a larger array on any write, so a held reference or a
        /// CilAddress from GetAddress can point at a stale array.
        /// </summary>
        public byte[] Buffer;
        public uint Position;

        private uint _baseHeapSize;

        public CilManipulationBuffer(uint initialSize, uint baseHeapSize)
        {
            Buffer = new byte[initialSize];
            Position = 0;
            _baseHeapSize = baseHeapSize;
        }

        public uint HeapPosition
        {
            // For example, base 0x400 and Position 0x10 give heap position 0x410.
            get { return Position + _baseHeapSize; }
        }

        public void Copy(byte[] source, uint startInSource, uint lengthInBytes)
        {
            ensureBufferCanFitExtraBytes(lengthInBytes);
            Array.Copy(source, startInSource, Buffer, Position, lengthInBytes);
            Position += lengthInBytes;
        }

        private void ensureBufferCanFitExtraBytes(uint extraByteCount)
        {
            // Grows when the write would reach or pass the end, to 1.5 times the length plus the
            // extra bytes. For example, length 100, Position 98 and 4 extra bytes give 154.
            if (Position + extraByteCount >= Buffer.Length)
                Array.Resize(ref Buffer, (int)(Buffer.Length * 1.5 + extraByteCount));
        }

        public CilAddress GetAddress(uint offset)
        {
            return new CilAddress(Buffer, offset);
        }

        /// <summary>
        /// Copies the string plus its terminating zero and returns its heap offset: the start
        /// position plus the base.
        /// </summary>
        public uint WriteString(CilNullTerminatedString str)
        {
            uint ret = Position;
            uint lengthInBytes = str.GetLengthInBytes() + 1;
            Copy(str.Address.RawData, str.Address.Offset, lengthInBytes);
            return ret + _baseHeapSize;
        }

        public void WriteByte(byte b)
        {
            ensureBufferCanFitExtraBytes(1);
            Buffer[Position++] = b;
        }

        public void CopyBytes(CilAddress source, uint lengthInBytes)
        {
            ensureBufferCanFitExtraBytes(lengthInBytes);
            Array.Copy(source.RawData, source.Offset, Buffer, Position, lengthInBytes);
            Position += lengthInBytes;
        }

        public void WriteUInt32(uint i)
        {
            ensureBufferCanFitExtraBytes(4);
            Buffer[Position++] = (byte)(i >> 0);
            Buffer[Position++] = (byte)(i >> 8);
            Buffer[Position++] = (byte)(i >> 16);
            Buffer[Position++] = (byte)(i >> 24);
        }

        public void WriteUInt64(ulong i)
        {
            ensureBufferCanFitExtraBytes(8);
            Buffer[Position++] = (byte)(i >> 0);
            Buffer[Position++] = (byte)(i >> 8);
            Buffer[Position++] = (byte)(i >> 16);
            Buffer[Position++] = (byte)(i >> 24);
            Buffer[Position++] = (byte)(i >> 32);
            Buffer[Position++] = (byte)(i >> 40);
            Buffer[Position++] = (byte)(i >> 48);
            Buffer[Position++] = (byte)(i >> 56);
        }

        public void WriteUInt24(uint i)
        {
            ensureBufferCanFitExtraBytes(3);
            Buffer[Position++] = (byte)(i >> 0);
            Buffer[Position++] = (byte)(i >> 8);
            Buffer[Position++] = (byte)(i >> 16);
        }

        /// <summary>
        /// Values below 0x80 take one byte, values below 0x4000 take two bytes tagged 10, and
        /// larger values take four bytes tagged 11. For example, 0x1234 is written as 0x92 0x34.
        /// </summary>
        public void WriteCompressedUInt32(uint value)
        {
            if (value < 128u)
            {
                WriteByte((byte) value);
            } else if (value < 16384u)
            {
                ensureBufferCanFitExtraBytes(2);
                Buffer[Position++] = (byte) (0x80 | value >> 8);
                Buffer[Position++] = (byte) (value & 0xff);
            } else
            {
                ensureBufferCanFitExtraBytes(4);
                Buffer[Position++] = (byte) ((value >> 24) | 0xc0u);
                Buffer[Position++] = (byte) ((value >> 16) & 0xff);
                Buffer[Position++] = (byte) ((value >> 8) & 0xff);
                Buffer[Position++] = (byte) ((value >> 0) & 0xff);
            }
        }

        /// <summary>
        /// The value is shifted left one bit with the sign in bit 0, and the width is picked by
        /// range: -64..63, -8192..8191, else four bytes. For example, -3 gives signMask -1 and
        /// writes (0x3D &lt;&lt; 1) | 1 = 0x7B.
        /// </summary>
        public void WriteCompressedSignedInt32(int value)
        {
            int signMask = value >> 31;
            
            // True when every bit above bit 5 equals the sign, i.e. the value fits in 7 signed
            // bits.
            if ((value & ~0x3F) == (signMask & ~0x3F))
            {
                byte writeVal = (byte)((value & 0x3F) << 1 | (signMask & 0x01));
                ensureBufferCanFitExtraBytes(1);
                Buffer[Position++] = writeVal;
                return;
            }

            if ((value & ~0x1FFF) == (signMask & ~0x1FFF))
            {
                short writeValShort = (short)(((value & 0x0001FFF) << 1) | (signMask & 0x01) | 0x8000);
                ensureBufferCanFitExtraBytes(2);
                Buffer[Position++] = (byte)(writeValShort >> 8);
                Buffer[Position++] = (byte)writeValShort;
                return;
            }

            // unchecked keeps the cast to uint from throwing in a checked build.
            unchecked
            {
                uint writeValInt = (uint)(((value & 0x0FFFFFFF) << 1) | (signMask & 0x01) | 0xC0000000);
                ensureBufferCanFitExtraBytes(4);
                Buffer[Position++] = (byte)(writeValInt >> 24);
                Buffer[Position++] = (byte)(writeValInt >> 16);
                Buffer[Position++] = (byte)(writeValInt >> 8);
                Buffer[Position++] = (byte)(writeValInt);
            }
        }

        public void Reset()
        {
            Position = 0;
        }

        /// <summary>
        /// Skipped bytes are not cleared, so after Reset or Seek they may still hold earlier data.
        /// </summary>
        public void Skip(uint numberOfBytesToSkip)
        {
            ensureBufferCanFitExtraBytes(numberOfBytesToSkip);
            Position += numberOfBytesToSkip;
        }

        /// <summary>
        /// Seek does not grow the buffer; later writes check capacity from the new position.
        /// </summary>
        public void Seek(uint position)
        {
            Position = position;
        }

        public void WriteUInt16(ushort i)
        {
            ensureBufferCanFitExtraBytes(2);
            Buffer[Position++] = (byte)(i >> 0);
            Buffer[Position++] = (byte)(i >> 8);
        }

        public void AlignToMultipleOf4()
        {
            uint amountToAlign = Position.AlignToMultipleOf4() - Position;
            for (int i = 0; i < amountToAlign; i++)
                WriteByte(0);
        }

        /// <summary>
        /// Reserves four bytes, runs the action, then patches in the blob length (not counting the
        /// slot) at maximum compressed size so the slot width stays fixed. Returns the heap offset
        /// of the length. The action must append from the current Position.
        /// </summary>
        public uint WriteLengthPrefixedBlobReturningHeapOffset(Action blobWritingAction)
        {
            uint startOfLength = HeapPosition;

            uint patchAddress = Position;

            WriteUInt32(0);

            blobWritingAction();

            uint blobLength = (Position - 4 - patchAddress);

            // The address is taken after the action because the action's writes may have replaced
            // Buffer.
            GetAddress(patchAddress).WriteCompressedUInt32AtMaxSize(blobLength);

            return startOfLength;
        }
    }
}

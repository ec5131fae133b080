/*
 * Reads and writes typed values at byte offsets from _bufferBase, which derived classes such as
 * PersistentMemoryMappedFile point at mapped memory. Every array read and write copies through
 * CopyRawBytes. Scalar reads and writes do no bounds checks. Only the byte and uint array writes
 * and ReadByteArray compare their end offset with _bufferSizeInBytes.
 */
using System;
using System.Diagnostics;

namespace nCrunch.TestRuntime.DotNetCore
{
    public abstract unsafe partial class MemoryOperator
    {
        /// <summary>
        /// All offsets in this class are byte offsets from this pointer.
        /// </summary>
        protected byte* _bufferBase;
        /// <summary>
        /// The upper bound used by the bounds checks in the array writes and ReadByteArray.
        /// </summary>
        protected int _bufferSizeInBytes;

        [DebuggerStepThrough]
        public void WriteInt64(int offset, long value)
        {
            *(long*) (_bufferBase + offset) = value;
        }

        [DebuggerStepThrough]
        public void WriteInt32(int offset, int value)
        {
            *(int*) (_bufferBase + offset) = value;
        }

        [DebuggerStepThrough]
        public void WriteUInt32(int offset, uint value)
        {
            *(int*)(_bufferBase + offset) = (int) value;
        }

        [DebuggerStepThrough]
        public void WriteByte(int offset, Byte value)
        {
            _bufferBase[offset] = value;
        }

        [DebuggerStepThrough]
        public uint ReadUInt32(int offset)
        {
            return *(uint*) (_bufferBase + offset);
        }

        [DebuggerStepThrough]
        public int  ReadInt32(int offset)
        {
            return *(int*)(_bufferBase + offset);
        }

        [DebuggerStepThrough]
        public long ReadInt64(int offset)
        {
            return *(long *)(_bufferBase + offset);
        }

        [DebuggerStepThrough]
        public byte ReadByte(int offset)
        {
            return _bufferBase[offset];
        }

        public byte* GetPointer(int offset)
        {
            return _bufferBase + offset;
        }

        public IntPtr GetIntPtr(int offset)
        {
            return new IntPtr(_bufferBase + offset);
        }

        public void WriteUInt32Array(int offset, uint[] array)
        {
            // Four bytes per element. The end offset is checked before anything is copied, so a
            // write that would not fit leaves the buffer unchanged.
            var copyCount = array.Length * 4;
            var memoryEndOffset = offset + copyCount;
            if (memoryEndOffset > _bufferSizeInBytes)
                throw new Exception("Attempted to write data beyond the end of the buffer (" + memoryEndOffset + " > " + _bufferSizeInBytes + ")");

            fixed (uint* arrayPointer = array)
                CopyRawBytes((byte*) arrayPointer, _bufferBase + offset, copyCount);
        }

        public void WriteBoolArray(int offset, bool[] array)
        {
            fixed (bool* arrayPointer = array)
                CopyRawBytes((byte*) arrayPointer, _bufferBase + offset, array.Length);
        }

        public void WriteByteArray(int offset, byte[] array)
        {
            var memoryEndOffset = offset + array.Length;
            if (memoryEndOffset > _bufferSizeInBytes)
                throw new Exception("Written data exceeds available buffer");

            fixed (byte* arrayPointer = array)
                CopyRawBytes(arrayPointer, _bufferBase + offset, array.Length);
        }

        /// <summary>
        /// Copies front to back in machine-word steps, then copies the remainder one byte at a
        /// time. A count of zero or less copies nothing.
        /// </summary>
        public void CopyRawBytes(byte* source, byte* target, int count)
        {
            // IntPtr.Size is 4 in a 32-bit process, so words are four bytes there and eight bytes
            // otherwise.
            if (IntPtr.Size == 4)
            {
                var targetAsInt = (int*) target;
                var sourceAsInt = (int*) source;
                while (count >= 4)
                {
                    *targetAsInt = *sourceAsInt;
                    targetAsInt++;
                    sourceAsInt++;
                    count -= 4;
                }
                // The pointers are carried back as byte pointers, so the tail loop resumes right
                // after the last whole word.
                target = (byte*) targetAsInt;
                source = (byte*) sourceAsInt;
            }
            else
            {
                var targetAsLong = (long*) target;
                var sourceAsLong = (long*) source;
                // For count 13 in a 64-bit process, one 8-byte copy runs and leaves count 5 for
                // the byte loop below.
                while (count >= 8)
                {
                    *targetAsLong = *sourceAsLong;
                    targetAsLong++;
                    sourceAsLong++;
                    count -= 8;
                }
                target = (byte*) targetAsLong;
                source = (byte*) sourceAsLong;
            }

            while (count > 0)
            {
                *target = *source;
                target++;
                source++;
                count--;
            }
        }
    }
}

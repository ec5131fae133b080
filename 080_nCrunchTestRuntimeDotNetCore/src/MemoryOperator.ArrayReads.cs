/*
 * Copies typed arrays out of the buffer by pinning a new managed array and filling it through
 * CopyRawBytes. It also reads and adds to a 64-bit slot in the buffer with Interlocked, so the
 * update is atomic.
 */
using System;
using System.Threading;

namespace nCrunch.TestRuntime.DotNetCore
{
    public abstract unsafe partial class MemoryOperator
    {
        public uint[] ReadUInt32Array(int offset, uint count)
        {
            var array = new uint[count];
            fixed (uint* arrayPointer = array)
                CopyRawBytes(_bufferBase + offset, (byte*) arrayPointer, (int) count * 4);
            return array;
        }

        public bool[] ReadBoolArray(int offset, uint count)
        {
            var array = new bool[count];
            fixed (bool* arrayPointer = array)
                CopyRawBytes(_bufferBase + offset, (byte*) arrayPointer, (int) count);
            return array;
        }

        public byte[] ReadByteArray(int offset, uint count)
        {
            // offset is int and count is uint, so the sum is computed as long and cannot wrap. For
            // example, offset 10 with count 20 on a 25-byte buffer gives 30 > 25, and the read
            // throws.
            if (offset + count > _bufferSizeInBytes)
                throw new Exception("Attempted to read data beyond the end of the buffer (" + (offset + count) + " > " + _bufferSizeInBytes + ")");

            var array = new byte[count];
            fixed (byte* arrayPointer = array)
                CopyRawBytes(_bufferBase + offset, arrayPointer, (int) count);
            return array;
        }

        /// <summary>
        /// Safe against other processes writing the same 8 bytes, which must be 8-byte aligned.
        /// </summary>
        public long InterlockedReadInt64(int offset)
        {
            return Interlocked.Read(ref *(long*) (_bufferBase + offset));
        }

        public long InterlockedIncrementInt64(int offset, long value)
        {
            return Interlocked.Add(ref *(long*) (_bufferBase + offset), value);
        }
    }
}

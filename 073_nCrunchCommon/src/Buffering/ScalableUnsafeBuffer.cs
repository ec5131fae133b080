/*
 * Manages one block of unmanaged memory taken from Marshal.AllocHGlobal. ScalableUnsafeBuffer owns
 * and grows the block. UnsafeBufferHandler is a small struct holding the block's base pointer and
 * size, with offset-based reads, writes and copies. When the block grows, a new block is
 * allocated, the old bytes are copied in, the old block is freed, and Handler is replaced.
 */
using System.Runtime.InteropServices;

namespace nCrunch.Common.Buffering
{
    public class ScalableUnsafeBuffer : System.IDisposable
    {
        /// <summary>
        /// Handler is a struct, so a copy taken before EnsureHasSize still points at the freed
        /// block. Read Handler again after any growth.
        /// </summary>
        public UnsafeBufferHandler Handler;

        public ScalableUnsafeBuffer(int initialSizeInBytes = 1024)
        {
            AllocateBuffer(initialSizeInBytes);
        }

        protected unsafe void AllocateBuffer(int initialSizeInBytes)
        {
            // AllocHGlobal does not zero the memory, so bytes that have not been written hold
            // whatever was there before.
            Handler = new UnsafeBufferHandler((byte*)Marshal.AllocHGlobal(initialSizeInBytes), initialSizeInBytes);
        }

        public unsafe void Dispose()
        {
            Marshal.FreeHGlobal((nint) Handler.BufferBase);
        }

        public unsafe void EnsureHasSize(int requiredSize)
        {
            if (Handler.BufferSizeInBytes < requiredSize)
            {
                var oldHandler = Handler;
                // The new size overshoots by the shortfall. Example: old size 1024 and required
                // 1500 give 1500 + 476 = 1976 bytes.
                AllocateBuffer(requiredSize + (requiredSize - oldHandler.BufferSizeInBytes));
                // Only the old contents are carried over to offset 0; the extra bytes stay
                // uninitialized.
                Handler.CopyRawBytes(0, oldHandler.BufferBase, oldHandler.BufferSizeInBytes);
                Marshal.FreeHGlobal((nint) oldHandler.BufferBase);
            }
        }
    }

	/// <summary>
	/// This handles writing and reading data to and from the unmanaged memory buffer
	/// </summary>
	public partial struct UnsafeBufferHandler
	{
		public unsafe UnsafeBufferHandler(byte* buffer, int bufferSizeInBytes)
		{
			_bufferSizeInBytes = bufferSizeInBytes;
			_bufferBase = buffer;
		}

		public unsafe byte * BufferBase => _bufferBase;

		public		int BufferSizeInBytes => _bufferSizeInBytes;

		public unsafe byte * GetPointerAt(int position)
		{
			return _bufferBase + position;
		}

		public unsafe System.IntPtr GetIntPtrPointerAt(int position)
        {
            return new System.IntPtr(_bufferBase + position);
		}

		/// <summary>
		/// Copies in words the size of a pointer, then in single bytes. Offsets are not checked
		/// against the buffer size.
		/// </summary>
		public unsafe void CopyRawBytes(int offset, byte *source, int count)
		{
			// sourcePtr points into this buffer and is the destination of the copy.
			var sourcePtr = _bufferBase;
			sourcePtr += offset;

			if (System.IntPtr.Size == 4)
			{
				int* pDst = (int*)sourcePtr;
				int* pSrc = (int*)source;

				// Loop over the count in blocks of 4 bytes, copying an integer (4 bytes) at a time:
				while (count >= 4)
				{
					*pDst++ = *pSrc++;
					count -= 4;
				}

				// Complete the copy by moving any bytes that weren't moved in blocks of 4:
				sourcePtr = (byte*)pDst;
				source = (byte*)pSrc;
			}
			else
			{
				// Loop over the count in blocks of 8 bytes, copying a long (8 bytes) at a time:
				long* pDst = (long*)sourcePtr;
				long* pSrc = (long*)source;
				while (count >= 8)
				{
					*pDst++ = *pSrc++;
					count -= 8;
				}

				// Complete the copy by moving any bytes that weren't moved in blocks of 8:
				sourcePtr = (byte*)pDst;
				source = (byte*)pSrc;
			}

			// The remainder is fewer than one word. For example, 13 bytes in a 64-bit process copy
			// one long, then 5 single bytes.
			while (count > 0)
			{
				*sourcePtr = *source;
				sourcePtr++;
				source++; 
				count--;
			}
		}

		/// <summary>
		/// Writes the UTF-16 code units with no length prefix. The caller must record the length.
		/// </summary>
		public unsafe void WriteString(int offset, string value)
		{
            fixed (char* pRawSource = value)
			{
				var bytesToCopy = value.Length*2;
				CopyRawBytes(offset, (byte*) pRawSource, bytesToCopy);
				// ReSharper disable once RedundantAssignment
				offset += bytesToCopy;
			}
		}

        public unsafe void WriteString(int writeToOffset, string value, int readFromPosition, int length)
        {
            fixed (char* pRawSource = value)
			{
				// length works as an end index. Example: readFromPosition 2 and length 5 copy
				// chars 2 to 4, which is 6 bytes.
				var bytesToCopy = (length - readFromPosition)*2;
                CopyRawBytes(writeToOffset, (byte*)pRawSource + (readFromPosition * 2), bytesToCopy);
				// ReSharper disable once RedundantAssignment
				writeToOffset += bytesToCopy;
			}
        }

		public unsafe void WriteUInt32(int offset, uint value)
		{
			*(int*)(_bufferBase + offset) = (int)value;
		}

		public unsafe void WriteInt32(int offset, int value)
		{
			*(int*)(_bufferBase + offset) = value;
		}

		public unsafe void WriteInt64(int offset, long value)
		{
			*(long*)(_bufferBase + offset) = value;
		}

		public unsafe void WriteUInt64(int offset, ulong value)
		{
			*(long*)(_bufferBase + offset) = (long)value;
		}

		public unsafe void WriteByte(int offset, byte value)
		{
			_bufferBase[offset] = value;
		}

		public unsafe void WriteBytes(int offset, UnsafeBufferHandler bufferToCopyFrom, int start, int length)
		{
			CopyRawBytes(offset, bufferToCopyFrom._bufferBase + start, length);
		}

        /// <summary>
        /// Copies 4-byte words and stops after two words in a row equal terminationCode; both are
        /// copied. It returns the bytes of count not copied. Example: count 16 with words A, T, T,
        /// B returns 4. Without a double terminator it returns 0.
        /// </summary>
        public unsafe int Write32BitAlignedBytesUntilTerminated(int offset, UnsafeBufferHandler bufferToCopyFrom, int start, int count, int terminationCode)
		{
            // Performance critical. Very important it inlines as much as possible
			var sourcePtr = bufferToCopyFrom._bufferBase + start;
			var dest = (int*)(_bufferBase + offset);
			var source = (int *)sourcePtr;
			var terminationCount = 0;

			var bytesWritten = count; // we're always counting the same size chunks on the same alignments
			while (bytesWritten >= 4)
			{
				*dest = *source;
				bytesWritten -= 4;

				if (*dest == terminationCode)
				{
					terminationCount++;
					if (terminationCount == 2)
						return bytesWritten;
				}
				else
				{
					terminationCount = 0;
				}

				dest++;
				source++;
			}

			// The alignment check runs only when no double terminator was found before the words
			// ran out.
			if (bytesWritten > 0)
				throw new System.Exception("Data not 32 bit aligned");

			return 0;
		}

		public unsafe uint ReadUInt32(int offset)
		{
			return *(uint*)(_bufferBase + offset);
		}

		public unsafe ulong ReadUInt64(int offset)
		{
			return (ulong)*(long*)(_bufferBase + offset);
		}

        public unsafe int ReadInt32(int offset)
		{
			return *(int*)(_bufferBase + offset);
		}

		public unsafe byte ReadByte(int offset)
		{
			return _bufferBase[offset];
		}

		public unsafe void WriteUInt32Array(int offset, uint[] array)
		{
			var bytesToCopy = array.Length*sizeof(uint);
			var end = offset + bytesToCopy;
			// This write is checked against the buffer size before copying; the typed writes above
			// are not.
			if (end > _bufferSizeInBytes)
				throw new System.Exception("Attempted to write data beyond the end of the shared memory buffer (" + end + " > " + _bufferSizeInBytes + ")");

			var dest = _bufferBase + offset;
			fixed ( void *source = array )
                nCrunch.TestRuntime.DotNetCore.Win32.memcpy(new System.IntPtr(dest), new System.IntPtr(source), new System.UIntPtr((uint)bytesToCopy));
		}

		public unsafe void WriteBoolArray(int offset, bool[] array)
		{
			var dest = _bufferBase + offset;
			// One byte is copied per bool, and there is no bounds check.
			fixed ( void *source = array )
                nCrunch.TestRuntime.DotNetCore.Win32.memcpy(new System.IntPtr(dest), new System.IntPtr(source), new System.UIntPtr((uint)array.Length));
		}

		private int _bufferSizeInBytes;
		private unsafe byte * _bufferBase;
	}
}

using System.Threading;

namespace nCrunch.Common.Buffering
{
	/// <summary>
	/// Atomic operations on values in the buffer, for counters shared between processes through
	/// shared memory. Offsets must be aligned to the value's size.
	/// </summary>
	public partial struct UnsafeBufferHandler
	{
		public unsafe int InterlockedAddInt32(int offset, int value)
		{
			return Interlocked.Add(ref *(int*)(_bufferBase + offset), value);
		}

		public unsafe int InterlockedIncrementInt32(int offset)
		{
			return Interlocked.Increment(ref *(int*)(_bufferBase + offset));
		}

		public unsafe int InterlockedDecrementInt32(int offset)
		{
			return Interlocked.Decrement(ref *(int*)(_bufferBase + offset));
		}

		public unsafe ulong InterlockedIncrementUInt64(int offset, ulong increment)
		{
			return (ulong)Interlocked.Add(ref *(long*)(_bufferBase + offset), (long)increment);
		}

		public unsafe ulong InterlockedReadUInt64(int offset)
		{
			return (ulong)Interlocked.Read(ref *(long*)(_bufferBase + offset));
		}
	}
}

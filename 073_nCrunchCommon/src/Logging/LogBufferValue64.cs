/*
 * Views an unsigned 64-bit value at a fixed offset in a shared buffer. Reads and increments go
 * through the handler's interlocked calls, while SetTo is a plain write. The struct holds only the
 * handler and offset, so copies address the same memory.
 */
using nCrunch.Common.Buffering;

namespace nCrunch.Common.Logging
{
    public unsafe struct LogBufferValue64
    {
        private readonly UnsafeBufferHandler _sharedBuffer;
        private readonly int _offset;

        public LogBufferValue64(UnsafeBufferHandler sharedBuffer, int offset)
        {
            _sharedBuffer = sharedBuffer;
            _offset = offset;
        }

        public ulong Value
        {
            get { return _sharedBuffer.InterlockedReadUInt64(_offset); }
        }

        public bool IsOn(ulong position)
        {
            return Value == position;        
        }

        public void SetTo(ulong value)
        {
            _sharedBuffer.WriteUInt64(_offset, value);
        }

        public void IncrementBy(ulong increment)
        {
            _sharedBuffer.InterlockedIncrementUInt64(_offset, increment);
        }

        public ulong* AsPointer()
        {
            return (ulong*)_sharedBuffer.GetPointerAt(_offset);
        }
    }
}

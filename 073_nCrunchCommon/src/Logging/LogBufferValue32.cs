/*
 * Views one 32-bit integer at a fixed offset inside a shared buffer, offering plain reads and
 * writes, interlocked updates and a raw pointer. The struct holds only the buffer handler and the
 * offset, so every copy addresses the same memory.
 */
using nCrunch.Common.Buffering;

namespace nCrunch.Common.Logging
{
    public unsafe struct LogBufferValue32
    {
        private readonly UnsafeBufferHandler _sharedBuffer;
        private readonly int _offset;

        public LogBufferValue32(UnsafeBufferHandler sharedBuffer, int offset)
        {
            _sharedBuffer = sharedBuffer;
            _offset = offset;
        }

        public int Value
        {
            get { return _sharedBuffer.ReadInt32(_offset); }
            private set { _sharedBuffer.WriteInt32(_offset, value); }
        }

        public bool IsOn(int position)
        {
            return Value == position;        
        }

        public void SetTo(int position)
        {
            Value = position;
        }

        public void IncrementBy(int increment)
        {
            // A separate read and write, so a change made by another writer in between is
            // overwritten; the Interlocked methods update in one step.
            Value += increment;
        }

        public void InterlockedAdd(int value)
        {            
            _sharedBuffer.InterlockedAddInt32(_offset, value);
        }
        
        public void InterlockedIncrement()
        {
            _sharedBuffer.InterlockedIncrementInt32(_offset);
        }

        public void InterlockedDecrement()
        {
            _sharedBuffer.InterlockedDecrementInt32(_offset);
        }

        public int* AsPointer()
        {
            return (int*)_sharedBuffer.GetPointerAt(_offset);
        }
    }
}

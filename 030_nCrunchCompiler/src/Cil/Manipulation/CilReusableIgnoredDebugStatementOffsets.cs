/*
 * Holds offsets of statements whose debug information is to be ignored, with a separate read
 * cursor. Callers mark offsets, reset the cursor, then read the offsets back in the order they
 * were marked.
 */
using System;

namespace nCrunch.Compiler.Cil.Manipulation
{
    public class CilReusableIgnoredDebugStatementOffsets
    {
        private uint[] _ignoredStatementOffsets;
        private uint _position;
        private uint _count;

        public CilReusableIgnoredDebugStatementOffsets()
        {
            _ignoredStatementOffsets = new uint[100];
        }

        public void ResetCount()
        {
            _count = 0;
        }

        public void ResetPosition()
        {
            _position = 0;
        }

        public void MarkOffsetWithIgnoredDebugStatement(uint offset)
        {
            if (_ignoredStatementOffsets.Length <= _count)
                Array.Resize(ref _ignoredStatementOffsets, (int)(_ignoredStatementOffsets.Length * 1.5));

            _ignoredStatementOffsets[_count] = offset;
            _count++;
        }

        public uint GetNextIgnoredDebugStatementOffset()
        {
            // uint.MaxValue signals that no offsets are left, since it is larger than any real
            // offset.
            if (_position >= _count)
                return uint.MaxValue;

            var result = _ignoredStatementOffsets[_position];
            _position++;

            return result;
        }
    }
}

using System.Diagnostics;

namespace nCrunch.TestRuntime.RuntimeDataInspection
{
    /// <summary>
    /// Writes fields of any bit width one after another, low bit first within each byte, starting
    /// at a byte in memory. Passed by ref so the write position carries on.
    /// </summary>
    [DebuggerStepThrough]
    public unsafe struct UnsafeBitPacker
    {
        private readonly byte* _start;
        private byte* _position;
        private int _bitOffset;

        public UnsafeBitPacker(byte* position)
        {
            _start = _position = position;
            _bitOffset = 0;
        }

        /// <summary>
        /// Whole bytes touched so far, counting a partly written last byte.
        /// </summary>
        public int TotalBytesPacked => (int) (_position - _start) + (_bitOffset > 0 ? 1 : 0);

        public void PackBit(bool value)
        {
            // Each byte is cleared when first written, so memory need not be zeroed beforehand.
            if (_bitOffset == 0)
                *_position = 0;

            if (value)
                *_position |= (byte) (1 << _bitOffset);

            _bitOffset++;
            if (_bitOffset == 8)
            {
                _bitOffset = 0;
                _position++;
            }
        }

        public void PackBits(byte value, int bitCount)
        {
            PackIntBits(value, bitCount);
        }

        public void PackIntBits(uint value, int bitCount)
        {
            for (var i = 0; i < bitCount; i++)
                PackBit(((value >> i) & 1) != 0);
        }

        public void PackByte(byte value)
        {
            PackIntBits(value, 8);
        }

        public void PackInt(int value)
        {
            PackIntBits((uint) value, 32);
        }

        /// <summary>
        /// Two bits give the number of bytes that follow, less one, so small values stay short.
        /// </summary>
        public void PackCompressedUInt(uint value)
        {
            var byteCount = getCompressedByteCount(value);
            PackIntBits((uint) byteCount - 1, 2);
            PackIntBits(value, byteCount * 8);
        }

        public static int GetCompressedUIntBitSize(uint value)
        {
            return 2 + getCompressedByteCount(value) * 8;
        }

        private static int getCompressedByteCount(uint value)
        {
            if (value < (1u << 8)) return 1;
            if (value < (1u << 16)) return 2;
            if (value < (1u << 24)) return 3;
            return 4;
        }
    }
}

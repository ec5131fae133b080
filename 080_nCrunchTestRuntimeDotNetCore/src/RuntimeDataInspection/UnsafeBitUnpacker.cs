using System.Diagnostics;

namespace nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection
{
    /// <summary>
    /// Reads fields in the order and widths UnsafeBitPacker wrote them. A class, so every record
    /// reader handed the same unpacker moves the one read position.
    /// </summary>
    [DebuggerStepThrough]
    public unsafe class UnsafeBitUnpacker
    {
        private readonly byte* _start;
        private byte* _position;
        private int _bitOffset;

        public UnsafeBitUnpacker(byte* position)
        {
            _start = _position = position;
        }

        /// <summary>
        /// Whole bytes consumed so far, counting a partly read last byte.
        /// </summary>
        public int TotalBytesUnpacked => (int) (_position - _start) + (_bitOffset > 0 ? 1 : 0);

        /// <summary>
        /// A byte reader for the raw data that follows the packed fields, from the next whole byte.
        /// </summary>
        public UnsafeBinaryReader ToBinaryReader()
        {
            return new UnsafeBinaryReader(_start + TotalBytesUnpacked);
        }

        public bool UnpackBit()
        {
            var value = (*_position & (1 << _bitOffset)) != 0;

            _bitOffset++;
            if (_bitOffset == 8)
            {
                _bitOffset = 0;
                _position++;
            }

            return value;
        }

        public byte UnpackBits(int bitCount)
        {
            return (byte) UnpackIntBits(bitCount);
        }

        public uint UnpackIntBits(int bitCount)
        {
            uint value = 0;
            for (var i = 0; i < bitCount; i++)
            {
                if (UnpackBit())
                    value |= 1u << i;
            }
            return value;
        }

        public byte UnpackByte()
        {
            return (byte) UnpackIntBits(8);
        }

        public int UnpackInt()
        {
            return (int) UnpackIntBits(32);
        }

        public uint UnpackCompressedUInt()
        {
            var byteCount = (int) UnpackIntBits(2) + 1;
            return UnpackIntBits(byteCount * 8);
        }
    }
}

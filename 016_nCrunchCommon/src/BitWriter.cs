using System;
using nCrunch.Common.Buffering;

namespace nCrunch.Common
{
    /// <summary>
    /// A class that can write bit values to an underlying buffer using 32-bit ordering.  
    /// 
    /// NOTE: This class requires alignment to write any extra bits added to the underlying buffer!  
    /// Always ensure AlignAndFlush is called once all values have been written.
    /// </summary>
    public class BitWriter
    {
        private readonly BufferWriter _underlyingWriter;

        private uint _buffer;
        private int _bitsInBuffer;

        public BitWriter(BufferWriter underlyingWriter)
        {
            _underlyingWriter = underlyingWriter;
        }

        public BufferWriter Writer => _underlyingWriter;

        public void WriteInt32(int value)
        {
            WriteBits((uint)value, 32);
        }

        public void WriteUInt32(uint value)
        {
            WriteBits(value, 32);
        }

        public void WriteUInt64(ulong value)
        {
            WriteBits((uint)value, 32);
            WriteBits((uint)(value >> 32), 32);
        }

        public void WriteBit(bool bit)
        {
            WriteBits(bit ? 1u : 0, 1);
        }

        public void WriteBits(uint value, int numberOfBits)
        {
            while (numberOfBits > 0)
            {
                // The chunk is limited by the free space left in the current 32-bit word.
                var numberToCopyThisIteration = Math.Min(Math.Min(numberOfBits, 32), 32 - _bitsInBuffer);

                // This takes the highest of the remaining bits first. Bits above numberOfBits in
                // value are assumed to be zero.
                var ingestBits = value >> (numberOfBits - numberToCopyThisIteration);
                
                _buffer |= ingestBits << (32 - _bitsInBuffer - numberToCopyThisIteration);

                _bitsInBuffer += numberToCopyThisIteration;
                numberOfBits -= numberToCopyThisIteration;

                // A full word is written at once. Partial words are written only by AlignAndFlush.
                if (_bitsInBuffer == 32)
                    AlignAndFlush();
            }
        }

        public void AlignAndFlush()
        {
            if (_bitsInBuffer == 0)
                return;

            _underlyingWriter.Write(_buffer);

            _buffer = 0;
            _bitsInBuffer = 0;
        }
    }
}

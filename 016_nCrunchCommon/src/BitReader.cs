/*
 * Reads bit fields from a BufferReader one uint at a time, taking bits from the most significant
 * end as BitWriter writes them. ReadUInt64 reads the low 32 bits before the high 32, matching
 * BitWriter.WriteUInt64.
 */
using System;
using nCrunch.Common.Buffering;

namespace nCrunch.Common
{
    public class BitReader
    {
        private readonly BufferReader _underlyingReader;

        private uint _buffer;
        private int _bitsInBuffer;

        public BitReader(BufferReader reader)
        {
            _underlyingReader = reader;
        }

        public BufferReader Reader => _underlyingReader;

        public bool ReadBit()
        {
            return ReadBits(1) == 1;
        }

        public uint ReadUInt32()
        {
            return ReadBits(32);
        }

        public int ReadInt32()
        {
            return (int)ReadBits(32);
        }

        public ulong ReadUInt64()
        {
            return ReadBits(32) | ((ulong)ReadBits(32) << 32);
        }

        public uint ReadBits(int numberOfBits)
        {
            var result = 0u;

            while (numberOfBits > 0)
            {
                // A field can span two uints: reading 12 bits with 5 left takes those 5, then 7
                // from the next uint.
                if (_bitsInBuffer == 0)
                {
                    _buffer = _underlyingReader.ReadUInt32();
                    _bitsInBuffer = 32;
                }

                var numberToCopyThisIteration = Math.Min(numberOfBits, _bitsInBuffer);

                var nextBitsToCopyInOriginalForm = _buffer >> (32 - numberToCopyThisIteration);

                result = (result << numberToCopyThisIteration) | nextBitsToCopyInOriginalForm;

                // C# masks uint shift counts to five bits, so shifting by 32 would leave the
                // buffer unchanged. Clearing it drops a fully used word.
                if (numberToCopyThisIteration == 32)
                    _buffer = 0;
                else
                    _buffer <<= numberToCopyThisIteration;

                numberOfBits -= numberToCopyThisIteration;
                _bitsInBuffer -= numberToCopyThisIteration;
            }

            return result;
        }

        public void Align()
        {
            // Unread bits may only be zero padding, so any set bit left throws. Otherwise the rest
            // of the word is skipped, and the next read starts on a fresh uint.
            if (_buffer > 0)
                throw new Exception("Cannot align when data is still in the buffer (" + _bitsInBuffer + " bits)");

            _bitsInBuffer = 0;
        }
    }
}

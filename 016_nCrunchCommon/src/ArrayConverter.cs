/*
 * Converts between bool arrays and byte arrays holding eight flags per byte, least significant bit
 * first. PackBits and UnpackBits are inverses when UnpackBits is given the original length.
 */
namespace nCrunch.Common
{
    public static class ArrayConverter
    {
        public static bool[] UnpackBits(byte[] bits, int trueSize)
        {
            // trueSize is needed because the last byte may hold padding zeros, and bits must have
            // at least (trueSize + 7) / 8 bytes.
            var result = new bool[trueSize];

            var currentBitIndex = 0;
            var currentShift = 0;
            var currentByteIndex = 0;

            while (currentBitIndex < trueSize)
            {
                var mask = bits[currentByteIndex] >> currentShift & 0x01;

                result[currentBitIndex] = mask == 1;

                currentShift++;
                if (currentShift == 8)
                {
                    currentShift = 0;
                    currentByteIndex++;
                }

                currentBitIndex++;
            }

            return result;
        }

        public static byte[] PackBits(bool[] data)
        {
            var trueSize = data.Length;
            // Rounds up, so 10 flags need (10 + 7) / 8 = 2 bytes, and flag 9 lands in bit 1 of
            // byte 1.
            var result = new byte[(trueSize + 7) / 8];

            var currentShift = 0;
            var currentByteIndex = 0;

            for (var currentBitIndex = 0; currentBitIndex < trueSize; currentBitIndex++)
            {
                if (data[currentBitIndex])
                    result[currentByteIndex] |= (byte)(1 << (byte)currentShift);

                currentShift++;
                if (currentShift == 8)
                {
                    currentShift = 0;
                    currentByteIndex++;
                }
            }

            return result;
        }
    }
}

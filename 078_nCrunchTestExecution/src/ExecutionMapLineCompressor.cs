/*
 * Packs arrays of 64-bit line entries into a variable-length bit stream and unpacks them again. In
 * each entry, the upper 32 bits hold a segment start and the lower 32 bits hold a segment end.
 * Each start is stored as the difference from the previous start. A prefix of one to four marker
 * bits selects one of five encodings, from a single bit up to two full ints. DecompressLines must
 * test the marker bits in the same order CompressLines writes them.
 */
using nCrunch.Common.Buffering;
using nCrunch.TestRuntime.DotNetCore;

namespace nCrunch.TestExecution
{
    public static class ExecutionMapLineCompressor
    {
        public static byte[] CompressLines(long[] lineData)
        {
            // Sized for the worst case: 4 marker bits plus 64 data bits is 68 bits, which fits in
            // 9 bytes per entry, plus 4 bytes for the count.
            var packer = new BitPacker(new byte[lineData.Length * 9 + 4]);

            packer.PackInt(lineData.Length);

            uint priorSegmentStart = 0;
            foreach (var line in lineData)
            {
                var segmentStart = (uint) (line >> 32);
                var segmentEnd = (uint) line;

                // Unsigned subtraction. If the start goes backwards, for example from 10 to 8, the
                // delta wraps to 4294967294 and falls through to the full form, which stores the
                // absolute start.
                var segmentStartDelta = segmentStart - priorSegmentStart;
                priorSegmentStart = segmentStart;

                // Example: a start of 11 after a start of 10, with end 0, costs just this one bit.
                if ((segmentStartDelta == 1) && (segmentEnd == 0))
                {
                    // 1-bit marker only, for single lines directly following the prior line
                    packer.PackBit(true);
                    continue;
                }

                packer.PackBit(false);

                if ((segmentStartDelta >= 2) && (segmentStartDelta <= 5) && (segmentEnd == 0))
                {
                    // 2-bit marker + 2 bit compressed data for single lines close together
                    packer.PackBit(true);
                    // Deltas from 2 to 5 are stored as 0 to 3.
                    packer.PackBits((byte) (segmentStartDelta - 2), 2);
                    continue;
                }

                packer.PackBit(false);

                if ((segmentStartDelta <= 15) && (segmentEnd <= 127))
                {
                    // 3-bit marker + 11 bit compressed data for line blocks close together
                    packer.PackBit(true);
                    // This form also covers a delta of 0, which means a repeated start with a
                    // non-zero end.
                    packer.PackBits((byte) segmentStartDelta, 4);
                    packer.PackBits((byte) segmentEnd, 7);
                    continue;
                }

                packer.PackBit(false);

                // Example: a delta of 500 with an end of 2000 fits here in 4 marker bits plus 24
                // data bits.
                if ((segmentStartDelta <= 1023) && (segmentEnd <= 16383))
                {
                    // 4-bit marker + 24 bit data
                    packer.PackBit(true);
                    packer.PackIntBits(segmentStartDelta, 10);
                    packer.PackIntBits(segmentEnd, 14);
                    continue;
                }

                packer.PackBit(false);

                // 4-bit marker + 64 bit data
                packer.PackInt((int) segmentStart);
                packer.PackInt((int) segmentEnd);
            }

            return packer.StopPackingAndReturnPackedData();
        }

        public static long[] DecompressLines(byte[] compressedLines)
        {
            var packer = new BitPacker(compressedLines);

            uint priorSegmentStart = 0;

            // The entry count comes first, so the output array can be sized before any markers are
            // read.
            var lineCount = packer.UnpackInt();
            var lines = new long[lineCount];

            for (var i = 0; i < lineCount; i++)
            {
                uint segmentStart;
                uint segmentEnd = 0;
                if (packer.UnpackBit())
                {
                    segmentStart = priorSegmentStart + 1;
                }
                else
                {
                    if (packer.UnpackBit())
                    {
                        // Adds back the 2 that the compressor subtracted.
                        segmentStart = priorSegmentStart + packer.UnpackBits(2) + 2;
                    }
                    else if (packer.UnpackBit())
                    {
                        segmentStart = priorSegmentStart + packer.UnpackBits(4);
                        segmentEnd = packer.UnpackBits(7);
                    }
                    else if (packer.UnpackBit())
                    {
                        segmentStart = priorSegmentStart + packer.UnpackIntBits(10);
                        segmentEnd = packer.UnpackIntBits(14);
                    }
                    else
                    {
                        // The full form carries the absolute start, so the prior start is not
                        // added.
                        segmentStart = (uint) packer.UnpackInt();
                        segmentEnd = (uint) packer.UnpackInt();
                    }
                }

                // Recombines start and end into the 64-bit layout the compressor split apart.
                lines[i] = ((long)segmentStart << 32) | segmentEnd;
                priorSegmentStart = segmentStart;
            }

            return lines;
        }
    }
}

/*
 * Writes a fixed sequence of fields of differing widths through UnsafeBitPacker into one pinned
 * buffer, then reads them back with UnsafeBitUnpacker from the same start, so a width mismatch in
 * any field shifts every later field. A second test runs FNV64 over ASCII bytes, one byte per
 * character, and compares the result with expected FNV-1a hashes.
 */
using nCrunch.TestRuntime.DotNetCore;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection.Records;
using Xunit;

namespace nCrunch.Tests.TestRuntime
{
    public unsafe class BitPackingTests
    {
        /// <summary>
        /// The compressed values sit on either side of the 8, 16 and 24-bit boundaries and at both
        /// ends of the uint range, and the thread ids run from small values up to int.MaxValue.
        /// </summary>
        [Theory]
        [InlineData(0u, 3)]
        [InlineData(255u, 15)]
        [InlineData(256u, 300)]
        [InlineData(65535u, 70000)]
        [InlineData(16777216u, int.MaxValue)]
        [InlineData(uint.MaxValue, 16)]
        public void FieldsReadBackInTheOrderAndWidthsTheyWereWritten(uint compressedValue, int interprocessThreadId)
        {
            var buffer = new byte[64];
            fixed (byte* memory = buffer)
            {
                var packer = new UnsafeBitPacker(memory);
                packer.PackBit(true);
                packer.PackIntBits(5, 3);
                packer.PackCompressedUInt(compressedValue);
                RdiRecordHelper.WriteInterprocessThreadId(ref packer, interprocessThreadId);
                packer.PackInt(-7);

                // The byte total rounds the bit sum up to whole bytes: one flag bit, three bits
                // for 5, the two variable widths, and 32 bits for the plain int.
                var expectedBits = 1 + 3 + UnsafeBitPacker.GetCompressedUIntBitSize(compressedValue) + RdiRecordHelper.GetInterprocessThreadIdBitSize(interprocessThreadId) + 32;
                Assert.Equal((int)RdiRecordHelper.BitsToBytes((uint)expectedBits), packer.TotalBytesPacked);

                var unpacker = new UnsafeBitUnpacker(memory);
                Assert.True(unpacker.UnpackBit());
                Assert.Equal(5u, unpacker.UnpackIntBits(3));
                Assert.Equal(compressedValue, unpacker.UnpackCompressedUInt());
                Assert.Equal(interprocessThreadId, RdiRecordHelper.ReadInterprocessThreadId(unpacker));
                Assert.Equal(-7, unpacker.UnpackInt());
                Assert.Equal(packer.TotalBytesPacked, unpacker.TotalBytesUnpacked);
            }
        }

        [Theory]
        [InlineData("", 0xcbf29ce484222325ul)]
        [InlineData("a", 0xaf63dc4c8601ec8cul)]
        [InlineData("foobar", 0x85944171f73967e8ul)]
        public void Fnv64IsFnv1aOverBytes(string text, ulong expectedHash)
        {
            var hash = new FNV64(Fnv.FNV_64_OFFSET_BASIS);
            var bytes = System.Text.Encoding.ASCII.GetBytes(text);
            hash.AddToHash(bytes, bytes.Length);
            Assert.Equal(expectedHash, hash.Value);
        }
    }
}

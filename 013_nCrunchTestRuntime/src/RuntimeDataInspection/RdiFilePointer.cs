/*
 * Locates a record in the rolling log by container file number and by offset inside that file. It
 * converts that location to a 64-bit number, to an absolute byte position, or to a bit-packed
 * field whose widths come from the field limits.
 */
using System.Diagnostics;

namespace nCrunch.TestRuntime.RuntimeDataInspection
{
    [RuntimeSerializable]
    [DebuggerStepThrough]
    public partial struct RdiFilePointer
    {
        public RdiFilePointer(uint containerFileNumber, uint indexInFile)
        {
            ContainerFileNumber = containerFileNumber;
            IndexInFile = indexInFile;
        }

        /// <summary>
        /// The pointer as one number, for instrumented code that keeps log positions in a long.
        /// </summary>
        public long ToInt64()
        {
            return ((long) ContainerFileNumber << 32) | IndexInFile;
        }

        public static RdiFilePointer FromInt64(long value)
        {
            // Inverse of ToInt64: container 3, index 10 packs to 12884901898, whose top 32 bits
            // give back 3 and whose low 32 bits give back 10.
            return new RdiFilePointer((uint) (value >> 32), (uint) value);
        }

        /// <summary>
        /// Byte position from the start of the first container file, for files of the given size.
        /// </summary>
        public ulong CalculateLogPosition(int dataFileSize)
        {
            if (IsNull)
                return 0;
            // Container numbers start at 1, so container 3, index 10 with 1000-byte files sits at
            // 2 * 1000 + 10 = 2010.
            return (ContainerFileNumber - 1) * (ulong) dataFileSize + IndexInFile;
        }

        public static int GetRecordBitSizeWithoutCompression(RdiFieldLimits fieldLimits)
        {
            return fieldLimits.ContainerFileNumberBitCount + fieldLimits.IndexInFileBitCount;
        }

        public static RdiFilePointer Read(UnsafeBitUnpacker unpacker, RdiFieldLimits fieldLimits)
        {
            // The container number is unpacked first, matching the order in which Write packs the
            // fields.
            var containerFileNumber = unpacker.UnpackIntBits(fieldLimits.ContainerFileNumberBitCount);
            return new RdiFilePointer(containerFileNumber, unpacker.UnpackIntBits(fieldLimits.IndexInFileBitCount));
        }

        public void Write(ref UnsafeBitPacker bitPacker, RdiFieldLimits fieldLimits)
        {
            bitPacker.PackIntBits(ContainerFileNumber, fieldLimits.ContainerFileNumberBitCount);
            bitPacker.PackIntBits(IndexInFile, fieldLimits.IndexInFileBitCount);
        }

        public override string ToString()
        {
            return ContainerFileNumber + "/" + IndexInFile;
        }
    }
}

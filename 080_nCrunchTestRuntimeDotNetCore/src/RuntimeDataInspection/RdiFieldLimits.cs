/*
 * Bit widths for each packed record field are derived from the largest values a session uses, then
 * saved to or loaded from a file as seven int32 values in a fixed order. Save and Load must keep
 * that order the same, because the file holds no field names.
 */
using System;
using System.IO;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection.Records;

namespace nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection
{
    /// <summary>
    /// The bit widths of the packed log record fields, sized from the highest values a session can
    /// write. The writer saves them beside the logs so a reader unpacks with the same widths.
    /// </summary>
    public class RdiFieldLimits
    {
        public const string FileName = "FieldLimits.dat";

        public int RecordTypeBitCount;
        public int ComponentMappingIdBitCount;
        public int ScopeTransientIdBitCount;
        public int DataPointTransientIdBitCount;
        public int CoverageMarkerIndexBitCount;
        public int ContainerFileNumberBitCount;
        public int IndexInFileBitCount;

        /// <summary>
        /// Used only by Load, which fills every field from the file.
        /// </summary>
        private RdiFieldLimits()
        {
        }

        public RdiFieldLimits(int highestComponentMappingId, int highestScopeTransientId, int highestDataPointTransientId, int highestCoverageMarkerIndex, uint logFileSize)
        {
            // The highest record type is taken as the number of enum members minus one; for
            // example, 8 members give 7, which needs 3 bits.
            RecordTypeBitCount = GetBitCount((uint) Enum.GetValues(typeof(RdiDataLogRecordType)).Length - 1);
            ComponentMappingIdBitCount = GetBitCount((uint) highestComponentMappingId);
            ScopeTransientIdBitCount = GetBitCount((uint) highestScopeTransientId);
            DataPointTransientIdBitCount = GetBitCount((uint) highestDataPointTransientId);
            CoverageMarkerIndexBitCount = GetBitCount((uint) highestCoverageMarkerIndex);
            // Container file numbers always use the full 32 bits rather than a computed width.
            ContainerFileNumberBitCount = 32;
            // Offsets within a file can reach the log file size, so the width is sized from it.
            IndexInFileBitCount = GetBitCount(logFileSize);
        }

        /// <summary>
        /// Bits needed to hold every value from 0 to maxValue, at least one. For example, 5 needs 3.
        /// </summary>
        public static int GetBitCount(uint maxValue)
        {
            // Starting at 1 keeps a width of one bit for 0, and the cap of 32 covers every uint.
            // For example, 8 gives 4 once 8 >> 4 reaches 0.
            var bitCount = 1;
            while (bitCount < 32 && (maxValue >> bitCount) != 0)
                bitCount++;
            return bitCount;
        }

        public void Save(string logDirectory)
        {
            // File.Create overwrites any earlier limits file in the directory.
            using (var writer = new BinaryWriter(File.Create(Path.Combine(logDirectory, FileName))))
            {
                writer.Write(RecordTypeBitCount);
                writer.Write(ComponentMappingIdBitCount);
                writer.Write(ScopeTransientIdBitCount);
                writer.Write(DataPointTransientIdBitCount);
                writer.Write(CoverageMarkerIndexBitCount);
                writer.Write(ContainerFileNumberBitCount);
                writer.Write(IndexInFileBitCount);
            }
        }

        public static RdiFieldLimits Load(string logDirectory)
        {
            using (var reader = new BinaryReader(File.OpenRead(Path.Combine(logDirectory, FileName))))
            {
                // Object initializers run in textual order, so the reads follow the order in which
                // Save wrote the fields.
                return new RdiFieldLimits
                       {
                           RecordTypeBitCount = reader.ReadInt32(),
                           ComponentMappingIdBitCount = reader.ReadInt32(),
                           ScopeTransientIdBitCount = reader.ReadInt32(),
                           DataPointTransientIdBitCount = reader.ReadInt32(),
                           CoverageMarkerIndexBitCount = reader.ReadInt32(),
                           ContainerFileNumberBitCount = reader.ReadInt32(),
                           IndexInFileBitCount = reader.ReadInt32()
                       };
            }
        }
    }
}

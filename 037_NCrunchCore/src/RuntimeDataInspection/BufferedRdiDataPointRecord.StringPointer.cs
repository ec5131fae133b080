using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection;

namespace nCrunch.Core.RuntimeDataInspection
{
    public partial class BufferedRdiDataPointRecord
    {
        /// <summary>
        /// A string kept elsewhere in the log: the container file number and the position in that
        /// file follow, and the string lies there in the inline form (length, then UTF-16 text).
        /// </summary>
        private unsafe string readStringPointer(UnsafeBinaryReader reader, RdiLogFileDataCache logFileDataCache)
        {
            var containerFileNumber = reader.ReadUInt32();
            var indexInFile = reader.ReadUInt32();

            var logFileData = logFileDataCache.TryReadLogFileData((int)containerFileNumber);
            if (logFileData == null)
                throw new RdiReaderException($"Log file with ID {containerFileNumber} not found.  The RDI log may be corrupt");

            fixed (byte* data = logFileData)
                return new UnsafeBinaryReader(data + indexInFile).ReadString();
        }
    }
}

using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection.Records;

namespace nCrunch.Core.RuntimeDataInspection
{
    public partial class RdiLogFileReader
    {
        /// <summary>
        /// Frame index records lie in the LogIndex_&lt;n&gt;.bin files; a file pointer names the file and
        /// the position in it.
        /// </summary>
        private unsafe RdiEnteredScopeFrameIndexRecord readEnteredFrameIndexRecord(RdiFilePointer position)
        {
            fixed (byte* indexData = getIndexDataFromFile(position.ContainerFileNumber))
                return RdiEnteredScopeFrameIndexRecord.Read(new UnsafeBitUnpacker(indexData + position.IndexInFile), _fieldLimits);
        }

        private unsafe RdiExitedScopeFrameIndexRecord readExitedFrameIndexRecord(RdiFilePointer position)
        {
            fixed (byte* indexData = getIndexDataFromFile(position.ContainerFileNumber))
                return RdiExitedScopeFrameIndexRecord.Read(new UnsafeBitUnpacker(indexData + position.IndexInFile), _fieldLimits);
        }
    }
}

using System.Diagnostics;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection.Records;

namespace nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection
{
    /// <summary>
    /// Space reserved in a log: where it lies in memory and in the file set, and the size of its
    /// data. A null PositionInMemory means nothing was allocated.
    /// </summary>
    [DebuggerStepThrough]
    public unsafe struct AllocatedRecord
    {
        public static readonly AllocatedRecord Empty = default(AllocatedRecord);

        public byte* PositionInMemory;
        public RdiFilePointer PositionInFile;
        public uint Size;

        public bool IsEmpty => PositionInMemory == null;
    }

    /// <summary>
    /// Identifies the data point a data capturer is writing for; the allocator it is handed uses
    /// this to write the record header ahead of the captured bytes.
    /// </summary>
    [DebuggerStepThrough]
    public class RdiDataCaptureContext
    {
        public int InterprocessThreadId;
        public int ComponentMappingId;
        public uint DataPointTransientId;
        public ulong RdiDataTypeHandlerId;
    }

    /// <summary>
    /// The result of a capture allocation: the record to return, and where the capturer writes its
    /// bytes. AllocationFailed is set when the log had no room, in which case nothing is written.
    /// </summary>
    [DebuggerStepThrough]
    public unsafe struct RdiDataCaptureAllocationRecord
    {
        public AllocatedRecord Record;
        public byte* DataWritePosition;
        public bool AllocationFailed;
    }
}

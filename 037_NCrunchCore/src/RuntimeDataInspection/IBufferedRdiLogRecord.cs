/*
 * A buffered runtime data inspection log record: its scope frame, size and interprocess thread id,
 * plus FilePosition, which is the only settable member.
 */
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection.Records;

namespace nCrunch.Core.RuntimeDataInspection
{
    public interface IBufferedRdiLogRecord
    {
        RdiScopeFrameIdentifier ScopeFrameIdentifier { get; }
        int RecordSize { get; }
        int InterprocessThreadId { get; }
        RdiFilePointer FilePosition { get; set; }
    }
}

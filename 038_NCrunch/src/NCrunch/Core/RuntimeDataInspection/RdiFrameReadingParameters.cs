/*
 * An immutable bundle of what is needed to read one scope frame: the outer scope's transient id,
 * its scope table entry, the frame index and the frame's start pointer in the log.
 */
namespace nCrunch.Core.RuntimeDataInspection
{
    using TestRuntime.RuntimeDataInspection;
    using TestRuntime.RuntimeDataInspection.Records;

    public class RdiFrameReadingParameters
    {
        /// <summary>
        /// outerFrameEndInLog is optional. When omitted, it is left as the default RdiFilePointer.
        /// </summary>
        public RdiFrameReadingParameters(uint outerScopeTransientId, RdiScopeTableEntry scopeTableEntry,
            uint scopeFrameIndex, RdiFilePointer frameStartInLog, RdiFilePointer outerFrameEndInLog = default(RdiFilePointer))
        {
            OuterScopeTransientId = outerScopeTransientId;
            ScopeTableEntry = scopeTableEntry;
            ScopeFrameIndex = scopeFrameIndex;
            FrameStartInLog = frameStartInLog;
            OuterFrameEndInLog = outerFrameEndInLog;
        }

        public uint OuterScopeTransientId { get; }
        public RdiScopeTableEntry ScopeTableEntry { get; }
        public uint ScopeFrameIndex { get; }
        public RdiFilePointer FrameStartInLog { get; }
        public RdiFilePointer OuterFrameEndInLog { get; }
    }
}

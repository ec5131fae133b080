/*
 * Holds the per-instance scope frame arrays, last pause log position and tick count that the state
 * machine tracker keeps.
 */
using nCrunch.TestRuntime.RuntimeDataInspection.Records;

namespace nCrunch.TestRuntime.RuntimeDataInspection
{
    public class ExecutingStateMachine
    {
        public RdiFilePointer LastPausePosition;
        public uint[] ScopeFrameIndexesByScopeInternalId;
        public long[] FrameStartInLogByScopeInternalId;
        public uint LastExecutedTickCount;
    }
}

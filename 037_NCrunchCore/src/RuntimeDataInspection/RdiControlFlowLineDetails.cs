/*
 * An immutable, serializable pair of an execution time and a log position, fixed at construction.
 */
using System;

namespace nCrunch.Core.RuntimeDataInspection
{
    [Serializable]
    public struct RdiControlFlowLineDetails
    {
        public readonly uint ExecutionTime;
        public readonly ulong LogPosition;

        public RdiControlFlowLineDetails(uint executionTime, ulong logPosition)
        {
            ExecutionTime = executionTime;
            LogPosition = logPosition;
        }
    }
}

/*
 * Walks a log backwards from an outer frame's end toward its entry and indexes what it passes. It
 * maps nested scope frame identifiers to their exit positions, and origin positions to state
 * machine resume records. After each nested exit or resume record the reader seeks to its entry or
 * origin, so the bodies of those sections are jumped over instead of visited.
 */
using System.Collections.Generic;
using nCrunch.Common.Containers;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection.Records;

namespace nCrunch.Core.RuntimeDataInspection
{
    public class RdiOuterScopePositionIndex
    {
        private RdiScopeFrameIdentifier _targetScopeId;
        private Dictionary<RdiScopeFrameIdentifier, RdiFilePointer> _scopeExitPositionsById = new Dictionary<RdiScopeFrameIdentifier, RdiFilePointer>();
        private Dictionary<RdiFilePointer, BufferedRdiStateMachineResumedRecord> _stateMachineResumeRecordsByOriginPositions = new Dictionary<RdiFilePointer, BufferedRdiStateMachineResumedRecord>();

        public RdiOuterScopePositionIndex(RdiScopeFrameIdentifier targetScopeId)
        {
            _targetScopeId = targetScopeId;
        }

        /// <summary>
        /// Stops at the target frame's own entry record, or when the reader runs out of earlier
        /// records. Exit records of the target itself are passed over without seeking.
        /// </summary>
        public void BuildIndexUsingReverseTraversal(ThreadFilteredRdiLogReader reader)
        {
            IBufferedRdiLogRecord record;
            while ((record = reader.TryMoveToPrevious()) != null)
            {
                if (record is BufferedRdiScopeRecord scopeRecord)
                {
                    if (scopeRecord.IsScopeEntry)
                    {
                        if (scopeRecord.ScopeFrameIdentifier == _targetScopeId)
                            return;
                    }
                    else
                    {
                        if (scopeRecord.ScopeFrameIdentifier != _targetScopeId)
                        {
                            // Keyed by frame identifier, so if the same identifier exits twice,
                            // the later write wins, which is the one earlier in the log.
                            _scopeExitPositionsById[scopeRecord.ScopeFrameIdentifier] = scopeRecord.FilePosition;
                            reader.Seek(scopeRecord.OuterScopeEntryPosition.Value);
                        }
                    }
                }
                else if (record is BufferedRdiStateMachineResumedRecord stateMachineRecord)
                {
                    _stateMachineResumeRecordsByOriginPositions[stateMachineRecord.OriginPosition] = stateMachineRecord;
                    reader.Seek(stateMachineRecord.OriginPosition);
                }
            }
        }

        /// <summary>
        /// Returns null when the traversal never met an exit for that frame.
        /// </summary>
        public RdiFilePointer? GetOuterScopeFrameExitPosition(RdiScopeFrameIdentifier scopeFrameId)
        {
            if (_scopeExitPositionsById.TryGetValue(scopeFrameId, out var position))
                return position;

            return null;
        }

        public BufferedRdiStateMachineResumedRecord GetStateMachineResumeRecord(RdiFilePointer originPosition)
        {
            return _stateMachineResumeRecordsByOriginPositions.TryGet(originPosition);
        }
    }
}

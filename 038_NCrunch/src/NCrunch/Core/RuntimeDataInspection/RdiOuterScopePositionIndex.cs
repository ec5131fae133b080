/*
 * Maps the log positions inside one target scope frame, built by walking the log backwards from
 * that frame's outer end. Exits of other scope frames are stored by identifier, and state machine
 * resume records are stored by their origin position. At each of these the reader jumps back to
 * the matching entry or origin, so the nested content is skipped. The walk stops at the target
 * frame's entry record, or when the reader has nothing earlier to return.
 */
using System.Collections.Generic;
using nCrunch.Common.Containers;
using nCrunch.TestRuntime.RuntimeDataInspection.Records;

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

    public void BuildIndexUsingReverseTraversal(ThreadFilteredRdiLogReader reader)
    {
      IBufferedRdiLogRecord nextRecord;
      while ((nextRecord = reader.TryMoveToPrevious()) != null)
      {
        var scopeRecord = nextRecord as BufferedRdiScopeRecord;
        if (scopeRecord != null)
        {
          if (scopeRecord.IsScopeEntry)
          {
            // Reaching the target frame's own entry means every record inside it has been passed,
            // so the index is complete.
            if (scopeRecord.ScopeFrameIdentifier == _targetScopeId)
              break;
          }
          else if (scopeRecord.ScopeFrameIdentifier != _targetScopeId)
          {
            // The exit position is stored before seeking back to the nested scope's outer entry,
            // so records inside the nested frame are not visited. If the same identifier appears
            // again further back, the earlier position overwrites it.
            _scopeExitPositionsById[scopeRecord.ScopeFrameIdentifier] = scopeRecord.FilePosition;
            reader.Seek(scopeRecord.OuterScopeEntryPosition.Value);
          }
        }
        else
        {
          var stateMachineResumeRecord = nextRecord as BufferedRdiStateMachineResumedRecord;
          if (stateMachineResumeRecord != null)
          {
            _stateMachineResumeRecordsByOriginPositions[stateMachineResumeRecord.OriginPosition] = stateMachineResumeRecord;
            // Jumping to the origin skips the records between the point where the state machine
            // was suspended and the resume record.
            reader.Seek(stateMachineResumeRecord.OriginPosition);
          }
        }
      }
    }

    /// <summary>
    /// Returns null when the scope frame's exit was not passed during the reverse walk.
    /// </summary>
    public RdiFilePointer? GetOuterScopeFrameExitPosition(RdiScopeFrameIdentifier scopeFrameId)
    {
      RdiFilePointer position;
      if (_scopeExitPositionsById.TryGetValue(scopeFrameId, out position))
        return position;

      return null;
    }

    public BufferedRdiStateMachineResumedRecord GetStateMachineResumeRecord(RdiFilePointer originPosition)
    {
      return _stateMachineResumeRecordsByOriginPositions.TryGet(originPosition);
    }
  }
}

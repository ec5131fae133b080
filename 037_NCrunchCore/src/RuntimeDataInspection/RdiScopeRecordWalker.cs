/*
 * Rebuilds one scope frame and its nested frames by reading a thread-filtered runtime log forward
 * until that frame's exit. A frame stack tracks open scopes. A nested scope of the same component
 * is read by a fresh walker that shares the reader and context, so the reader advances for both,
 * and the child frame joins SubFrames. Calls out to other frames are skipped through
 * _lastExitFrame until that frame exits or an async transition returns control. Scope data points
 * never logged get placeholders at the end.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection.Records;

namespace nCrunch.Core.RuntimeDataInspection
{
	public class RdiScopeRecordWalker
	{
		private RdiScopeFrame _extractionFrame;
		private ThreadFilteredRdiLogReader _reader;
		/// <summary>
		/// Set when the target frame itself is popped; the read loop stops after that.
		/// </summary>
		private bool _extractionTargetWalkComplete;
		private readonly Stack<RdiScopeFrameIdentifier> _frameStack = new Stack<RdiScopeFrameIdentifier>();
		private RdiComponentStructure _structure;
		private readonly RdiScopeWalkingContext _context;
		/// <summary>
		/// Frame the target called out to; while it is not null the walker is outside the target
		/// and ignores data, control flow and scope entries.
		/// </summary>
		private RdiScopeFrameIdentifier _lastExitFrame = RdiScopeFrameIdentifier.Empty;

		public RdiScopeRecordWalker(RdiScopeWalkingContext context)
		{
			_context = context;
		}

		/// <summary>
		/// Walks the parent chain upward; a scope is not its own descendant. Example: scope 5 has
		/// parent 3, 3 has parent 1, 1 has parent 0: asking about parent 1 checks 3 then 1 and
		/// gives true, asking about 7 reaches 0 and gives false.
		/// </summary>
		private bool scopeDescendsFromParent(int scopeComponentMappingId, uint scopeTransientId, int parentComponentMappingId, uint parentScopeTransientId)
		{
			if (scopeComponentMappingId != parentComponentMappingId)
				return false;

			var scope = _context.StructuresByComponentMappingId[scopeComponentMappingId].StartingScopes.GetElementByTransientId(scopeTransientId);
			
			if (scope.ParentScopeTransientId == parentScopeTransientId)
				return true;
			if (scope.ParentScopeTransientId == 0)
				return false;

			return scopeDescendsFromParent(scopeComponentMappingId, scope.ParentScopeTransientId, parentComponentMappingId, parentScopeTransientId);
		}
		
		private bool isOutsideExtractionTarget()
		{
			return !_lastExitFrame.IsNull();
		}

		private bool isInsideExtractionTarget()
		{
			return _lastExitFrame.IsNull();
		}

		private void reenterExtractionTarget()
		{
			_lastExitFrame = RdiScopeFrameIdentifier.Empty;
		}

		/// <summary>
		/// Only scopes strictly nested in the target's scope qualify, so the target's own entry
		/// falls through to the branch that pushes it.
		/// </summary>
		private bool isExtractionTargetSubScope(BufferedRdiScopeRecord scopeRecord)
		{
			return isInsideExtractionTarget()
			       && scopeDescendsFromParent(scopeRecord.ScopeFrameIdentifier.ComponentMappingId, scopeRecord.ScopeFrameIdentifier.ScopeTransientId, _extractionFrame.FrameId.ComponentMappingId, _extractionFrame.FrameId.ScopeTransientId);
		}

		/// <summary>
		/// Links only the most recent data value, and only a method-call target reference; an
		/// existing link for that data point is kept.
		/// </summary>
		private void setMethodCallTargetForLastMethodCallDataPoint(RdiScopeFrameIdentifier callTargetFrame)
		{
			if (_extractionFrame.DataValues.Count > 0)
			{
				var lastDataValue = _extractionFrame.DataValues[_extractionFrame.DataValues.Count - 1];
				if (lastDataValue.DataPoint.Reference.Type == RdiDataReferenceType.MethodCallTargetReference)
				{
					if (!_extractionFrame.MethodCallTargetsByDataPoint.ContainsKey(lastDataValue.DataPoint.DurableId))
						_extractionFrame.MethodCallTargetsByDataPoint[lastDataValue.DataPoint.DurableId] = callTargetFrame;
				}			
			}
		}

		private void setMethodCallNavigationErrorForLastMethodCallDataPoint()
		{
			if (_extractionFrame.DataValues.Count > 0)
			{
				var lastDataValue = _extractionFrame.DataValues[_extractionFrame.DataValues.Count - 1];
				if (lastDataValue.DataPoint.Reference.Type == RdiDataReferenceType.MethodCallTargetReference)
					lastDataValue.ErrorMessage = "Unable to navigate because the target frame was not found in the log.  This could be due to data limits being exceeded in the called scope.";
			}
		}

		private void handleScopeRecord(BufferedRdiScopeRecord scopeRecord)
		{
			if (scopeRecord.IsScopeEntry)
			{
				if(isOutsideExtractionTarget())
					return;
				
				if (isExtractionTargetSubScope(scopeRecord))
				{
					// Step back so the child walker reads this entry record itself and pushes its
					// own frame; the shared reader continues after the child's exit.
					_reader.TryMoveToPrevious();
					var innerScopeWalker = new RdiScopeRecordWalker(_context);
					var subScope = innerScopeWalker.ExtractScopeFrameFromLog(_reader, scopeRecord.ScopeFrameIdentifier);
					subScope.ParentFrameId = _extractionFrame.FrameId;
					_extractionFrame.SubFrames.Add(subScope);
				}
				else if (scopeRecord.ScopeFrameIdentifier != _extractionFrame.FrameId && isInsideExtractionTarget())
				{
					// Entry into an unrelated frame while inside the target counts as a call out;
					// records are ignored until that frame exits.
					_lastExitFrame = scopeRecord.ScopeFrameIdentifier;
					
					if (scopeRecord.CallerId != null && getCallerFrameId(scopeRecord) == _extractionFrame.FrameId)
					{
						setMethodCallTargetForLastMethodCallDataPoint(scopeRecord.ScopeFrameIdentifier);
					}
					else
					{
						setMethodCallNavigationErrorForLastMethodCallDataPoint();
					}
					
					// With a position index the reader jumps straight to the called frame's exit
					// instead of reading through it.
					if (_context.OuterScopePositionIndex != null)
					{
						var exitPosition = _context.OuterScopePositionIndex.GetOuterScopeFrameExitPosition(scopeRecord.ScopeFrameIdentifier);
						if (exitPosition != null)
							_reader.Seek(exitPosition.Value);
					}
				}
				else
				{
					// The target's own entry: record the calling frame once, only when the caller
					// names a data point with a transient id above zero.
					if (_extractionFrame.CalledByFrameId.IsNull() && scopeRecord.CallerId != null)
					{
						if (scopeRecord.CallerId.Value.DataPointTransientId > 0)
							_extractionFrame.CalledByFrameId = getCallerFrameId(scopeRecord);
					}

					_frameStack.Push(scopeRecord.ScopeFrameIdentifier);
				}
			}
			else
			{
				if (isOutsideExtractionTarget())
				{
					// The exit of the called frame brings the walker back inside; other exits
					// while outside are ignored.
					if (scopeRecord.ScopeFrameIdentifier.Equals(_lastExitFrame))
						_lastExitFrame = RdiScopeFrameIdentifier.Empty;

					return;
				}
				
				exitScopeFrame();
			}
		}

		/// <summary>
		/// A caller record names a data point, so its scope comes from the caller component's data
		/// point table; an empty record gives Empty.
		/// </summary>
		private RdiScopeFrameIdentifier getCallerFrameId(BufferedRdiScopeRecord scopeRecord)
		{
			var callerRecord = scopeRecord.CallerId.Value;
			if (callerRecord.IsEmpty)
				return RdiScopeFrameIdentifier.Empty;
			
			var callerStructure = _context.StructuresByComponentMappingId[callerRecord.ComponentMappingId];
			var callerDataPoint = callerStructure.DataPoints.GetElementByTransientId(callerRecord.DataPointTransientId);
			return new RdiScopeFrameIdentifier(callerRecord.ComponentMappingId, callerDataPoint.ScopeTransientId, callerRecord.ScopeFrameIndex);
		}

		private void exitScopeFrame()
		{
			var lastInFrameStack = _frameStack.Pop();
			if (lastInFrameStack == _extractionFrame.FrameId)
				_extractionTargetWalkComplete = true;
		}

		private void handleDataLimitExceeded()
		{
			_extractionFrame.WarningMessage = "Data for this frame has been truncated because it exceeded " + RdiMessageHelper.GetDataLimitRestrictionMessage(_context.OuterScopeTableEntry);
		}

		private void handleDataValueRecord(BufferedRdiDataPointRecord dataValueRecord)
		{
			if (isOutsideExtractionTarget())
				return;
			
			_extractionFrame.DataValues.Add(new RdiDataPointValue { DataPoint = dataValueRecord.DataPoint, Value = dataValueRecord.DataValue, DataType = dataValueRecord.DataType, Name = dataValueRecord.Name, LogPosition = dataValueRecord.LogPosition}) ;
		}

		private uint getParentScopeTransientId(RdiScopeFrameIdentifier frame)
		{
			var structure = _context.StructuresByComponentMappingId[frame.ComponentMappingId];
			var scope = structure.StartingScopes.GetElementByTransientId(frame.ScopeTransientId);
			return scope.ParentScopeTransientId;
		}

		/// <summary>
		/// Returns the scope first, then each ancestor to the root. Example: 9 with parent 6, 6
		/// with parent 4, 4 with parent 0 gives [9, 6, 4].
		/// </summary>
		private List<RdiScope> getScopeParentage(RdiScopeFrameIdentifier frame)
		{
			var result = new List<RdiScope>(8);
			
			uint scopeTransientId = frame.ScopeTransientId;
			do
			{
				var scope = _context.StructuresByComponentMappingId[frame.ComponentMappingId].StartingScopes.GetElementByTransientId(scopeTransientId);
				result.Add(scope);

				scopeTransientId = scope.ParentScopeTransientId;
			} 
			while (scopeTransientId > 0);

			return result;
		}

		/// <summary>
		/// Starts a child frame without an entry record when a plain record from a nested scope of
		/// the target arrives before any child frame exists. Scope and data-limit records, the
		/// target's own scope, other components, and scopes outside the context's outer scope are
		/// left to normal handling.
		/// </summary>
		private bool checkForImplicitInnerScopeEntry(IBufferedRdiLogRecord currentRecord)
		{
			if (currentRecord is BufferedRdiScopeRecord || currentRecord is BufferedRdiScopeDataLimitExceededRecord)
				return false;
			
			if (_extractionFrame.SubFrames.Count > 0)
				return false;

			if (isOutsideExtractionTarget())
				return false;

			if (currentRecord.ScopeFrameIdentifier.ScopeTransientId == _extractionFrame.FrameId.ScopeTransientId)
				return false;

			if (currentRecord.ScopeFrameIdentifier.ComponentMappingId != _extractionFrame.FrameId.ComponentMappingId)
				return false;
			
			if (!scopeDescendsFromParent(currentRecord.ScopeFrameIdentifier.ComponentMappingId,
				    currentRecord.ScopeFrameIdentifier.ScopeTransientId, _context.OuterScopeFrameId.ComponentMappingId,
				    _context.OuterScopeFrameId.ScopeTransientId))
			{
				return false;
			}

			// Picks the ancestor that is a direct child of the target scope. Example: parentage
			// [9, 6, 4] with target 4 gives 6; with no match, the default value fails IsNull.
			var innersScope = getScopeParentage(currentRecord.ScopeFrameIdentifier).FirstOrDefault(p => p.ParentScopeTransientId == _extractionFrame.FrameId.ScopeTransientId);

			if (innersScope.IsNull)
				return false;
			
			_reader.TryMoveToPrevious();
			var innerScopeWalker = new RdiScopeRecordWalker(_context);
			// Implicit frames take frame index 0 and are pushed up front because no entry record
			// will push them.
			var innerScopeFrameId = new RdiScopeFrameIdentifier(currentRecord.ScopeFrameIdentifier.ComponentMappingId, innersScope.TransientId, 0);
			innerScopeWalker.EnterScopeFrameImplicitly(innerScopeFrameId);
			var subScope = innerScopeWalker.ExtractScopeFrameFromLog(_reader, innerScopeFrameId);
			subScope.ParentFrameId = _extractionFrame.FrameId;
			_extractionFrame.SubFrames.Add(subScope);
			return true;
		}

		public void EnterScopeFrameImplicitly(RdiScopeFrameIdentifier implicitlyEnteredFrameId)
		{
			_frameStack.Push(implicitlyEnteredFrameId);
		}

		/// <summary>
		/// Pops the top frame when the current record shows that frame ended without its exit
		/// record, then steps back so the record is handled again against the new top; the caller
		/// sees the stack depth change and rereads it.
		/// </summary>
		private void checkForImplicitInnerScopeExit(IBufferedRdiLogRecord currentRecord)
		{
			if (_frameStack.Count == 0)
				return;

			if (isOutsideExtractionTarget())
				return;
			
			if (currentRecord is BufferedRdiScopeDataLimitExceededRecord)
				return;

			var recordAsScopeBoundary = currentRecord as BufferedRdiScopeRecord;
			if (recordAsScopeBoundary != null && recordAsScopeBoundary.IsScopeExit)
			{
				// An exit for a frame other than the top means the top ended implicitly; a
				// matching exit is left to handleScopeRecord.
				if (_frameStack.Peek() != recordAsScopeBoundary.ScopeFrameIdentifier)
				{
					exitScopeFrame();
					_reader.TryMoveToPrevious();
				}
				return;
			}

			var currentScopeFrame = _frameStack.Peek();
			
			if (recordAsScopeBoundary != null && recordAsScopeBoundary.IsScopeEntry)
			{
				var recordScopeFrame = ((BufferedRdiScopeRecord) currentRecord).ScopeFrameIdentifier;
				if (currentScopeFrame.ComponentMappingId != recordScopeFrame.ComponentMappingId)
					return;
				var scopeParentTransientScopeId = getParentScopeTransientId(recordScopeFrame);
				if (scopeParentTransientScopeId == 0)
					return;
				// If any ancestor of the top frame shares the entering scope's parent, the new
				// scope is a sibling of the top or of an enclosing scope, so the top has ended.
				// Example: top in scope 8 (parent 5, then 2) and an entry for 7 with parent 5 pops
				// it.
				var currentScopeFrameParentTransientScopeId = getParentScopeTransientId(currentScopeFrame);
				while (currentScopeFrameParentTransientScopeId != 0)
				{
					if (currentScopeFrameParentTransientScopeId == scopeParentTransientScopeId)
					{
						exitScopeFrame();
						_reader.TryMoveToPrevious();
						return;
					}

					currentScopeFrameParentTransientScopeId = getParentScopeTransientId(new RdiScopeFrameIdentifier(currentScopeFrame.ComponentMappingId, currentScopeFrameParentTransientScopeId, 0));
				}
				return;
			}

			// Records from the top frame's own scope or a direct child of it keep the top open;
			// anything else ends it.
			if (currentRecord.ScopeFrameIdentifier.ScopeTransientId == currentScopeFrame.ScopeTransientId && currentRecord.ScopeFrameIdentifier.ComponentMappingId == currentScopeFrame.ComponentMappingId)
				return;

			if (getParentScopeTransientId(currentRecord.ScopeFrameIdentifier) == currentScopeFrame.ScopeTransientId)
				return;

			exitScopeFrame();
			_reader.TryMoveToPrevious();
		}

		private RdiDataPointValue createPlaceholderDataPointValue(RdiDataPoint dataPoint)
		{
			return new RdiDataPointValue
			{
				DataPoint = dataPoint,
				DataType = RdiDataReferenceDataType.NotSet,
				Name = _structure.DataReferences.GetDataReference(dataPoint.Reference).GetSimplifiedName()
			};
		}
		
		/// <summary>
		/// Adds placeholders for the target scope and for each nested scope with no child frame
		/// anywhere in the tree, so unlogged data points still appear.
		/// </summary>
		private void addPlaceholderDataPointsToExtractionFrame(uint scopeTransientId)
		{
			addMissingPlaceholdersForScope(scopeTransientId);
			
			foreach (var subScopeTranseintId in _structure.GetAllScopeTransientIdsWithinScope(scopeTransientId))
			{
				if (!_extractionFrame.ContainsSubScope(subScopeTranseintId))
					addMissingPlaceholdersForScope(subScopeTranseintId);	
			}
		}

		private void addMissingPlaceholdersForScope(uint scopeTransientId)
		{
			foreach (var dataPoint in _structure.GetAllDataPointsForScope(scopeTransientId))
			{
				// Only this frame's own values are checked; method-call target references never
				// get placeholders.
				if(!_extractionFrame.ContainsDataPoint(dataPoint.TransientId, false) && dataPoint.Reference.Type != RdiDataReferenceType.MethodCallTargetReference)
					_extractionFrame.DataValues.Add(createPlaceholderDataPointValue(dataPoint));
			}
		}

		/// <summary>
		/// True when the line's scope is a direct child of the top frame's scope; such a line
		/// chains later paths to the last child frame.
		/// </summary>
		private bool isOutOfOrderControlFlowLineRecord(BufferedRdiControlFlowLineRecord record)
		{
			return getParentScopeTransientId(record.ScopeFrameIdentifier) == _frameStack.Peek().ScopeTransientId;
		}

		private void handleControlFlowRecord(BufferedRdiControlFlowLineRecord record)
		{
			if (isOutsideExtractionTarget())
				return;
			
			var controlFlowLineDurableId = _structure.ControlFlowLines.GetDurableId(record.CoverageMarkerIndex, _structure.GetOuterScopeTransientId(record.ScopeFrameIdentifier.ScopeTransientId));
			
			_extractionFrame.ControlFlowLineDetails[controlFlowLineDurableId] = record.GetDetails();

			// The context is shared by every walker in one extraction, so a path can join the last
			// line of one frame to the next line in another. It is added to the list remembered
			// from the previous line, or this frame's own list if none; repeating a line adds no
			// path.
			if (_context.PreviousControlFlowLine != controlFlowLineDurableId)
			{
				var nextPath = new RdiControlFlowPath(_context.PreviousControlFlowLine, controlFlowLineDurableId);
				(_context.PreviousControlFlowPaths ?? _extractionFrame.ControlFlowPaths).Add(nextPath);
			}

			if (isOutOfOrderControlFlowLineRecord(record))
			{
				_context.PreviousControlFlowPaths = _extractionFrame.SubFrames[_extractionFrame.SubFrames.Count - 1].ControlFlowPaths;
			}
			else
			{
				_context.PreviousControlFlowPaths = _extractionFrame.ControlFlowPaths;
			}

			_context.PreviousControlFlowLine = controlFlowLineDurableId;
			_context.PreviousControlFlowLineRecord = record;
		}

		/// <summary>
		/// Returns true when the record was an async pause or resume and is fully handled, so the
		/// caller skips it.
		/// </summary>
		private bool handleStateMachineTransition(IBufferedRdiLogRecord record)
		{
			if (record is BufferedRdiStateMachineResumedRecord)
			{
				if (record.ScopeFrameIdentifier == _context.OuterScopeFrameId)
					reenterExtractionTarget();
				
				return true;
			}

			if (record is BufferedRdiStateMachinePausedRecord)
			{
				// Another frame pausing returns control to the target when it is the frame the
				// target called out to.
				if (record.ScopeFrameIdentifier != _context.OuterScopeFrameId)
				{
					if (_lastExitFrame == record.ScopeFrameIdentifier)
						reenterExtractionTarget();
					
					return true;
				}

				// The outer frame paused: jump to its matching resume, found through the position
				// index or by searching for a resume whose origin is this pause's position.
				BufferedRdiStateMachineResumedRecord resumed = null;
				
				if (_context.OuterScopePositionIndex != null)
					resumed = _context.OuterScopePositionIndex.GetStateMachineResumeRecord(record.FilePosition);
				
				if (resumed == null)
					resumed = (BufferedRdiStateMachineResumedRecord) _reader.SwitchToMatchingRecord(r => r is BufferedRdiStateMachineResumedRecord && ((BufferedRdiStateMachineResumedRecord) r).OriginPosition.Equals(record.FilePosition));
				else
					_reader.Seek(resumed.FilePosition);
				
				// A nonzero pause time is keyed by the control flow line reached just before the
				// pause.
				if(resumed != null && resumed.PauseTime != 0)
					_extractionFrame.AsyncPauseTimesByControlFlowOrigin[_context.PreviousControlFlowLine] = resumed.PauseTime;
				
				return true;
			}

			return false;
		}

		/// <summary>
		/// Reads from the reader's current position until the target frame's exit or until
		/// TryMoveToNext returns null, leaving the reader where a parent walker continues.
		/// </summary>
		public RdiScopeFrame ExtractScopeFrameFromLog(ThreadFilteredRdiLogReader reader, RdiScopeFrameIdentifier extractionTargetFrame)
		{
			_reader = reader;
			_extractionFrame = new RdiScopeFrame {FrameId = extractionTargetFrame};
			_structure = _context.StructuresByComponentMappingId[extractionTargetFrame.ComponentMappingId];
			_extractionFrame.Scope = _structure.StartingScopes.GetElementByTransientId(extractionTargetFrame.ScopeTransientId);
			_lastExitFrame = RdiScopeFrameIdentifier.Empty;
			
			IBufferedRdiLogRecord currentRecord;
			while ((currentRecord = _reader.TryMoveToNext()) != null)
			{
				RdiDataRequest.CheckForCancellation();

				if(currentRecord is BufferedRdiDiagnosticRecord)
					continue;

				if (handleStateMachineTransition(currentRecord))
					continue;
				
				// A child frame was read from this record on; carry on after it.
				if (checkForImplicitInnerScopeEntry(currentRecord))
					continue;

				var frameDepth = _frameStack.Count;
				checkForImplicitInnerScopeExit(currentRecord);

				if (_extractionTargetWalkComplete)
					break;

				// An implicit exit stepped the reader back; skip dispatch so the record is read
				// again.
				if (_frameStack.Count != frameDepth)
					continue;

				if (currentRecord is BufferedRdiScopeRecord scopeEntry)
					handleScopeRecord(scopeEntry);
				else if (currentRecord is BufferedRdiScopeDataLimitExceededRecord)
					handleDataLimitExceeded();
				else if (currentRecord is BufferedRdiControlFlowLineRecord record)
					handleControlFlowRecord(record);
				else if (currentRecord is BufferedRdiDataPointRecord dataValue)
					handleDataValueRecord(dataValue);

				if (_extractionTargetWalkComplete)
					break;
			}
			
			// Runs after the walk, so only data points without logged values get placeholders.
			addPlaceholderDataPointsToExtractionFrame(extractionTargetFrame.ScopeTransientId);
			
			return _extractionFrame;
		}
	}
}

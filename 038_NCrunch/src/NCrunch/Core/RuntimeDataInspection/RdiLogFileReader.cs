/*
 * Answers queries against a recorded RDI log: frame counts per scope, reading one scope frame,
 * finding the record before a frame, and searching frames with data point filters. Initialise sets
 * every field, so it has to run before any other member. Frame index records form backward linked
 * lists that start at a scope table entry's LastEnteredFrame or LastExitedFrame and follow
 * PreviousFrameIndexRecord. A frame is built by replaying log records through a RollingLogReader,
 * wrapped in a ThreadFilteredRdiLogReader, over the shared data log cache. When the frame's outer
 * end is known, an RdiOuterScopePositionIndex is first built by walking backwards from that end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.TestRuntime.RuntimeDataInspection;
using nCrunch.TestRuntime.RuntimeDataInspection.Records;

namespace nCrunch.Core.RuntimeDataInspection
{
  public partial class RdiLogFileReader : IRdiLogFileReader
  {
    private DirectoryPath _logDirectory;
    private RdiComponentStructure _componentStructure;
    
    /// <summary>
    /// Whole LogIndex file contents keyed by container number, filled on first read by
    /// getIndexDataFromFile so later lookups skip the disk.
    /// </summary>
    private Dictionary<uint, byte[]>      _openIndexFiles;
    private Dictionary<int, RdiComponentStructure>  _structuresByComponentMappingId;
    private RdiFieldLimits  _fieldLimits;
    private RdiScopeTableFileReader  _tableFileReader;
    private RdiLogFileDataCache _dataLogFileDataCache;

    public void Initialise(DirectoryPath logDirectory, RdiComponentStructure componentStructure, Dictionary<int, RdiComponentStructure> structuresByComponentMappingId)
    {
      _componentStructure = componentStructure;
      _logDirectory = logDirectory;
      _tableFileReader = new RdiScopeTableFileReader(logDirectory, componentStructure);
      _openIndexFiles = new Dictionary<uint, byte[]>();
      _structuresByComponentMappingId = structuresByComponentMappingId;
      _fieldLimits = RdiFieldLimits.Load(logDirectory.AbsolutePath);

      // Data log files are named "Log_N.bin" and share a 100,000,000 byte budget that
      // RdiLogFileDataCache uses to size its cache.
      _dataLogFileDataCache = new RdiLogFileDataCache(logDirectory, "Log_", 100*1000*1000);
    }

    /// <summary>
    /// Unlike the data log cache, a missing index file here throws RdiReaderException instead of
    /// returning null, because it is treated as a corrupt log.
    /// </summary>
    private byte[] getIndexDataFromFile(uint containerFileNumber)
    {
      byte[] data;
      if (_openIndexFiles.TryGetValue(containerFileNumber, out data))
        return data;

      var file = _logDirectory.GetFile("LogIndex_" + containerFileNumber + ".bin", addExtensionIfRequired: false);
      if (!file.Exists())
        throw new RdiReaderException("Log index with ID " + containerFileNumber + " not found.  The RDI log may be corrupt");

      data = file.ReadContentAsBinary();
      _openIndexFiles[containerFileNumber] = data;
      return data;
    }

    /// <summary>
    /// Walks the entered list from newest to oldest and returns the first record whose
    /// ScopeFrameIndex matches. It returns null after reaching the null pointer, so the cost grows
    /// with the number of recorded entries.
    /// </summary>
    private RdiEnteredScopeFrameIndexRecord? findEnteredScopeFrameIndexRecord(RdiScopeTableEntry head, uint rdiFrameIndex)
    {
      var frameIndexRecordPos = head.LastEnteredFrame;
      while (!frameIndexRecordPos.IsNull)
      {
        var record = readEnteredFrameIndexRecord(frameIndexRecordPos);
        if (record.ScopeFrameIndex == rdiFrameIndex)
          return record;

        frameIndexRecordPos = record.PreviousFrameIndexRecord;
      }

      return null;
    }

    /// <summary>
    /// Does the same walk as findEnteredScopeFrameIndexRecord, but over the list of exited frames
    /// starting at LastExitedFrame.
    /// </summary>
    private RdiExitedScopeFrameIndexRecord? findExitedScopeFrameIndexRecord(RdiScopeTableEntry head, uint rdiFrameIndex)
    {
      var frameIndexRecordPos = head.LastExitedFrame;
      while (!frameIndexRecordPos.IsNull)
      {
        var record = readExitedFrameIndexRecord(frameIndexRecordPos);
        if (record.ScopeFrameIndex == rdiFrameIndex)
          return record;

        frameIndexRecordPos = record.PreviousFrameIndexRecord;
      }
      return null;
    }

    private RdiScopeFrame buildOuterScopeFrameFromLogFileContent(RdiFrameReadingParameters readingParameters, RdiScopeFrameIdentifier scopeFrameIdentifier)
    {
      // Starts at the outer frame end when one is known, so the reverse traversal below can run
      // from there. Otherwise it starts at the frame start and only reads forwards.
      var logReader = new ThreadFilteredRdiLogReader(new RollingLogReader(_dataLogFileDataCache, readingParameters.OuterFrameEndInLog.IsNull ? readingParameters.FrameStartInLog : readingParameters.OuterFrameEndInLog, _structuresByComponentMappingId, _fieldLimits));

      RdiOuterScopePositionIndex outerFramePositions = null;

      if (!readingParameters.OuterFrameEndInLog.IsNull)
      {
        outerFramePositions = new RdiOuterScopePositionIndex(scopeFrameIdentifier);
        // The reverse pass records where nested scope frames exit and where state machine resumes
        // originate, and the walker can then look these up. Seek then returns the reader to the
        // frame start for the forward walk.
        outerFramePositions.BuildIndexUsingReverseTraversal(logReader);
        logReader.Seek(readingParameters.FrameStartInLog);
      }
      var walkingContext = new RdiScopeWalkingContext(_structuresByComponentMappingId, readingParameters.ScopeTableEntry, outerFramePositions, scopeFrameIdentifier);
      var walker = new RdiScopeRecordWalker(walkingContext);
      var outerFrame = walker.ExtractScopeFrameFromLog(logReader, scopeFrameIdentifier);
      // If the walk ended with a pending control flow line, a final path from that line to Empty
      // is added so the last path is closed.
      if (walkingContext.PreviousControlFlowLine != RdiControlFlowLineDurableId.Empty)
        outerFrame.ControlFlowPaths.Add(new RdiControlFlowPath(walkingContext.PreviousControlFlowLine, RdiControlFlowLineDurableId.Empty));
      
      return outerFrame;
    }

    /// <summary>
    /// Logs each record at debug verbosity, reading forwards from the frame start until the reader
    /// returns null.
    /// </summary>
    private void dumpAllRecords(RdiFrameReadingParameters readingParameters)
    {
      var logReader = new RollingLogReader(_dataLogFileDataCache, readingParameters.FrameStartInLog, _structuresByComponentMappingId, _fieldLimits);
      IBufferedRdiLogRecord record = null;
      while ((record = logReader.TryToReadForwards()) != null)
        Logger.LogLine(LogVerbosity.Debug, record.ToString());
    }

    public uint ReadScopeFrameCount(uint scopeTransientId)
    {
      return _tableFileReader.ReadIndexHead(scopeTransientId).FrameCount;
    }

    /// <summary>
    /// Climbs ParentScopeTransientId links until it reaches a scope whose parent is 0, then returns
    /// that scope's frame count. For example, scope 7 with parent 3, where 3 has parent 0, returns
    /// the count for scope 3. Cancellation is checked at each step.
    /// </summary>
    public uint ReadOuterScopeFrameCount(uint scopeTransientId)
    {
      while (true)
      {
        RdiDataRequest.CheckForCancellation();
        var scope = _componentStructure.StartingScopes.GetElementByTransientId(scopeTransientId);
        if (scope.ParentScopeTransientId == 0)
          return _tableFileReader.ReadIndexHead(scopeTransientId).FrameCount;

        scopeTransientId = scope.ParentScopeTransientId;
      }
    }

    /// <summary>
    /// Throws for an out-of-range index. It returns Empty when the frame has no exit record or when
    /// nothing comes before its start in the thread-filtered log; otherwise it returns the
    /// identifier of the record one step back from the frame start.
    /// </summary>
    public RdiScopeFrameIdentifier GetPreviousScopeFrame(uint scopeTransientId, uint scopeFrameIndex)
    {
      var indexHead = _tableFileReader.ReadIndexHead(scopeTransientId);
      checkFrameIsValid(indexHead, scopeTransientId, scopeFrameIndex);
      var record = findExitedScopeFrameIndexRecord(indexHead, scopeFrameIndex);
      if (!record.HasValue)
        return RdiScopeFrameIdentifier.Empty;

      var logReader = new ThreadFilteredRdiLogReader(new RollingLogReader(_dataLogFileDataCache, record.Value.FrameStartInLog, _structuresByComponentMappingId, _fieldLimits));
      var previousRecord = logReader.TryMoveToPrevious();
      if (previousRecord == null)
        return RdiScopeFrameIdentifier.Empty;

      return previousRecord.ScopeFrameIdentifier;
    }

    /// <summary>
    /// Climbs from the requested frame to its outermost enclosing frame. The climb uses each exit
    /// record's ParentScopeFrameIndex and pushes each inner identifier onto a stack. The outermost
    /// frame is built from the log, then the stack is popped to select the matching sub frame at
    /// each level, leaving the chain pointing at the requested frame. For example, scope B frame 4,
    /// whose parent is frame 2 of scope A (which has no parent index), pushes B:4, builds A:2, then
    /// selects B:4 among A:2's sub frames.
    /// </summary>
    public RdiScopeFrame ReadScopeFrame(uint scopeTransientId, uint scopeFrameIndex)
    {
      var outerFrameStack = new Stack<RdiScopeFrameIdentifier>();
      while (true)
      {
        RdiDataRequest.CheckForCancellation();
        var indexHead = _tableFileReader.ReadIndexHead(scopeTransientId);
        checkFrameIsValid(indexHead, scopeTransientId, scopeFrameIndex);
        var record = findExitedScopeFrameIndexRecord(indexHead, scopeFrameIndex);
        // A frame with no exit record is looked up in the entered list instead.
        if (!record.HasValue)
        {
          var enteredRecord = findEnteredScopeFrameIndexRecord(indexHead, scopeFrameIndex);
          if (!enteredRecord.HasValue)
          {
            // The frame is in neither list, so only its count, its scope and a warning naming the
            // exceeded limit are returned.
            return new RdiScopeFrame()
            {
              FrameCountForScope = indexHead.FrameCount, 
              WarningMessage = "Frame could not be collected without exceeding " + indexHead.GetDataLimitRestrictionMessage(), 
              Scope = _componentStructure.StartingScopes.GetElementByTransientId(scopeTransientId),
              FilteredScopeFrameIndex = scopeFrameIndex
            };
          }

          // An entered-only frame has no exit record to supply an outer end, so a default pointer
          // is passed and the frame is read forwards from its start.
          var readingParams = new RdiFrameReadingParameters(scopeTransientId, indexHead, scopeFrameIndex, enteredRecord.Value.FrameStartInLog, new RdiFilePointer());
          var outermostFrame = buildCoherentFrame(readingParams);

          var currectFrame = outermostFrame;
          while (outerFrameStack.Count > 0)
          {
            var outerScope = outerFrameStack.Pop();

            // If no sub frame matches the popped identifier, currectFrame stays where it is and
            // the next pop searches the same level.
            for (var subFramePosition = 0; subFramePosition < currectFrame.SubFrames.Count; subFramePosition++)
            {
              if (currectFrame.SubFrames[subFramePosition].FrameId == outerScope)
              {
                currectFrame.SelectedRelativeSubFramePosition = (uint) subFramePosition;
                currectFrame = currectFrame.SubFrames[(int) currectFrame.SelectedRelativeSubFramePosition.Value];
                break;
              }
            }
          }

          outermostFrame.FilteredScopeFrameIndex = scopeFrameIndex;
          return outermostFrame;
        }

        var exitRecord = record.Value;

        // An exit record without a parent frame index marks the outermost frame, so the climb
        // stops and the frame is read using the record's outer frame end.
        if (!exitRecord.ParentScopeFrameIndex.HasValue)
        {
          var readingParams = new RdiFrameReadingParameters(scopeTransientId, indexHead, scopeFrameIndex, record.Value.FrameStartInLog, exitRecord.OuterFrameEndInLog.Value);
          var outermostFrame = buildCoherentFrame(readingParams);

          var currectFrame = outermostFrame;
          while (outerFrameStack.Count > 0)
          {
            var outerScope = outerFrameStack.Pop();

            for (var subFramePosition = 0; subFramePosition < currectFrame.SubFrames.Count; subFramePosition++)
            {
              if (currectFrame.SubFrames[subFramePosition].FrameId == outerScope)
              {
                currectFrame.SelectedRelativeSubFramePosition = (uint) subFramePosition;
                currectFrame = currectFrame.SubFrames[(int) currectFrame.SelectedRelativeSubFramePosition.Value];
                break;
              }
            }
          }

          outermostFrame.FilteredScopeFrameIndex = scopeFrameIndex;
          return outermostFrame;
        }

        // Remembers this inner frame for selection after the outer frame is built, then moves up
        // one level: to the parent frame index from the exit record and the parent scope from the
        // structure.
        outerFrameStack.Push(new RdiScopeFrameIdentifier(_componentStructure.ComponentMappingId, scopeTransientId, scopeFrameIndex));

        scopeFrameIndex = exitRecord.ParentScopeFrameIndex.Value;
        scopeTransientId = _componentStructure.StartingScopes.GetElementByTransientId(scopeTransientId).ParentScopeTransientId;
      }
    }

    /// <summary>
    /// Builds the outer frame for the identifier made from the component mapping id, the outer
    /// scope and the frame index, then stamps it with that scope's total frame count.
    /// </summary>
    private RdiScopeFrame buildCoherentFrame(RdiFrameReadingParameters readingParameters)
    {
      var outerFrame = buildOuterScopeFrameFromLogFileContent(readingParameters, new RdiScopeFrameIdentifier(_componentStructure.ComponentMappingId, readingParameters.OuterScopeTransientId, readingParameters.ScopeFrameIndex));
      outerFrame.FrameCountForScope = readingParameters.ScopeTableEntry.FrameCount;
      return outerFrame;
    }

    /// <summary>
    /// Valid indexes run from 0 to FrameCount - 1; for example, with a count of 5, index 5 throws.
    /// </summary>
    private void checkFrameIsValid(RdiScopeTableEntry indexHead, uint scopeTransientId, uint scopeFrameIndex)
    {
      if (scopeFrameIndex >= indexHead.FrameCount)
        throw new RdiReaderException("Frame index " + scopeFrameIndex + " does not exist for scope " + scopeTransientId + ".  Frame count is " + indexHead.FrameCount);
    }
    
    /// <summary>
    /// The outer scope comes from the first filter's data point only, so filters must be non-empty
    /// or indexing [0] throws. Exited frames are searched first; entered frames are searched only
    /// if the exit pass has not already covered their index.
    /// </summary>
    public RdiFrameSearchResult SearchScopeFrames(RdiDataPointExpandedFilter[] filters)
    {
      var filterDataPointTransientIds = filters.Select(filter => _componentStructure.GetDataPointTransientIdFromPossibleDurableIds(filter.DataPoints)).ToArray();
      
      var outerScope = _componentStructure.GetOuterScopeForDataPoint(filterDataPointTransientIds[0]);
      var indexHead = _tableFileReader.ReadIndexHead(outerScope.TransientId);

      var result = new RdiFrameSearchResult();
      var scopeFrameIndexesFound = new HashSet<uint>();

      var rollingIndexRecordPosition = indexHead.LastExitedFrame;
      while (!rollingIndexRecordPosition.IsNull)
      {
        RdiDataRequest.CheckForCancellation();
        var record = readExitedFrameIndexRecord(rollingIndexRecordPosition);
        // Each exit record on this list must carry an outer frame end, because .Value is read
        // directly.
        searchScopeFrame(result.Frames, filters, filterDataPointTransientIds, new RdiFrameReadingParameters(outerScope.TransientId, indexHead, record.ScopeFrameIndex, record.FrameStartInLog, record.OuterFrameEndInLog.Value));

        scopeFrameIndexesFound.Add(record.ScopeFrameIndex);
        rollingIndexRecordPosition = record.PreviousFrameIndexRecord;
      }

      int searchableFrameCount = 0;

      rollingIndexRecordPosition = indexHead.LastEnteredFrame;
      while (!rollingIndexRecordPosition.IsNull)
      {
        RdiDataRequest.CheckForCancellation();
        var record = readEnteredFrameIndexRecord(rollingIndexRecordPosition);
        if (!scopeFrameIndexesFound.Contains(record.ScopeFrameIndex))
          searchScopeFrame(result.Frames, filters, filterDataPointTransientIds, new RdiFrameReadingParameters(outerScope.TransientId, indexHead, record.ScopeFrameIndex, record.FrameStartInLog, new RdiFilePointer()));

        rollingIndexRecordPosition = record.PreviousFrameIndexRecord;
        // Counts every entered record, including those already searched in the exit pass, so this
        // counter reflects how many frames are reachable through the entered list.
        searchableFrameCount++;
      }

      // For example, a FrameCount of 10 with 7 entered records reports 3 unsearchable frames.
      result.UnsearchableFrameCount = ((int)indexHead.FrameCount) - searchableFrameCount;

      // Matches are inserted at the front while the lists are walked newest first. The result
      // therefore holds entered-only frames oldest first, followed by exited frames oldest first,
      // and each is renumbered by its position.
      for (uint resultFrameIndex = 0; resultFrameIndex < result.Frames.Count; resultFrameIndex++)
        result.Frames[(int) resultFrameIndex].FilteredScopeFrameIndex = resultFrameIndex;

      return result;
    }

    /// <summary>
    /// Builds the full frame and keeps it only if it matches the filters. Non-matching sub frames
    /// are stripped, the original frame index is kept as UnfilteredScopeFrameIndex, and the frame
    /// is inserted at the front of the list.
    /// </summary>
    private void searchScopeFrame(List<RdiScopeFrame> matchingFrames, RdiDataPointExpandedFilter[] filters, uint[] filterDataPointTransientIds, RdiFrameReadingParameters readingParameters)
    {
      var outerFrame = buildCoherentFrame(readingParameters);
      if (outerFrame.MatchesSearchCriteria(_componentStructure, filters))
      {
        outerFrame.StripUnmatchingSubFrames(filters, filterDataPointTransientIds);
        outerFrame.UnfilteredScopeFrameIndex = readingParameters.ScopeFrameIndex;
        matchingFrames.Insert(0, outerFrame);
      }
    }
  }
}

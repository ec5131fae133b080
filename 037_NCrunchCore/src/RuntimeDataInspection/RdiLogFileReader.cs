/*
 * Reads recorded scope frames back from an RDI log directory. A scope table gives each scope's
 * frame count and the heads of backward-linked lists of entered and exited frame index records,
 * and those records hold positions in the rolling data logs, which are read through one shared
 * cache. ReadScopeFrame climbs from a nested frame through its parents to the outermost frame,
 * rebuilds that whole frame from the log, then selects the chain of sub frames back down.
 * SearchScopeFrames rebuilds every indexed frame of one outer scope and keeps the frames that
 * match the filters. Initialise must run before any other member, since it creates the state the
 * others use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection.Records;

namespace nCrunch.Core.RuntimeDataInspection
{
    public partial class RdiLogFileReader : IRdiLogFileReader
    {
        private DirectoryPath _logDirectory;
        private RdiComponentStructure _componentStructure;
        /// <summary>
        /// Index file contents keyed by container file number, filled on first use by
        /// getIndexDataFromFile and kept for the reader's lifetime.
        /// </summary>
        private Dictionary<UInt32, Byte[]> _openIndexFiles;
        private Dictionary<Int32, RdiComponentStructure> _structuresByComponentMappingId;
        private RdiScopeTableFileReader _tableFileReader;       
        private RdiFieldLimits _fieldLimits;
        private RdiLogFileDataCache _dataLogFileDataCache;

        public void Initialise(DirectoryPath logDirectory, RdiComponentStructure componentStructure, Dictionary<Int32, RdiComponentStructure> structuresByComponentMappingId)
        {
            _componentStructure = componentStructure;
            _logDirectory = logDirectory;
            _tableFileReader = new RdiScopeTableFileReader(logDirectory, componentStructure);
            _openIndexFiles = new Dictionary<UInt32, Byte[]>();
            _structuresByComponentMappingId = structuresByComponentMappingId;
            // These limits and the component structures are handed to every RollingLogReader this
            // class creates.
            _fieldLimits = RdiFieldLimits.Load(logDirectory.AbsolutePath);
            // Data logs are the "Log_" files in the same directory as the LogIndex_ files.
            _dataLogFileDataCache = new RdiLogFileDataCache(logDirectory, "Log_", 100000000);
        }

        /// <summary>
        /// Returns cached bytes when present. Otherwise it reads the whole file once and caches it.
        /// A missing file is treated as a corrupt log and throws rather than returning empty data.
        /// </summary>
        private Byte[] getIndexDataFromFile(UInt32 containerFileNumber)
        {
            if (_openIndexFiles.TryGetValue(containerFileNumber, out Byte[] fileContent))
                return fileContent;

            var filePath = _logDirectory.GetFile($"LogIndex_{containerFileNumber}.bin", false);
            if (!filePath.Exists())
                throw new RdiReaderException($"Log index with ID {containerFileNumber} not found.  The RDI log may be corrupt");

            fileContent = filePath.ReadContentAsBinary(false);
            _openIndexFiles[containerFileNumber] = fileContent;
            return fileContent;
        }

        /// <summary>
        /// Walks the entered-frame records from the newest, following PreviousFrameIndexRecord
        /// until the frame index matches, and returns null if the chain ends first. The cost grows
        /// with the number of newer frames ahead of the target.
        /// </summary>
        private RdiEnteredScopeFrameIndexRecord? findEnteredScopeFrameIndexRecord(RdiScopeTableEntry head, uint rdiFrameIndex)
        {
            var recordPosition = head.LastEnteredFrame;
            while (!recordPosition.IsNull)
            {
                var record = readEnteredFrameIndexRecord(recordPosition);

                if (record.ScopeFrameIndex == rdiFrameIndex)
                    return record;

                recordPosition = record.PreviousFrameIndexRecord;
            }

            return null;
        }

        /// <summary>
        /// Same backward walk over exited-frame records. Callers take a null result to mean that
        /// the frame has no exit record.
        /// </summary>
        private RdiExitedScopeFrameIndexRecord? findExitedScopeFrameIndexRecord(RdiScopeTableEntry head, uint rdiFrameIndex)
        {
            var recordPosition = head.LastExitedFrame;
            while (!recordPosition.IsNull)
            {
                var record = readExitedFrameIndexRecord(recordPosition);

                if (record.ScopeFrameIndex == rdiFrameIndex)
                    return record;

                recordPosition = record.PreviousFrameIndexRecord;
            }

            return null;
        }

        /// <summary>
        /// When an outer end position is known, reading starts there so the reverse traversal can
        /// index the scope exits and state machine resumes lying between the end and the frame
        /// start. The reader is then moved back to the start to walk forwards. Without an end
        /// position, reading begins at the frame start and the walker gets no position index.
        /// </summary>
        private RdiScopeFrame buildOuterScopeFrameFromLogFileContent(RdiFrameReadingParameters readingParameters, RdiScopeFrameIdentifier scopeFrameIdentifier)
        {
            var reader = new ThreadFilteredRdiLogReader(new RollingLogReader(_dataLogFileDataCache, !readingParameters.OuterFrameEndInLog.IsNull ? readingParameters.OuterFrameEndInLog : readingParameters.FrameStartInLog, _structuresByComponentMappingId, _fieldLimits));

            RdiOuterScopePositionIndex outerScopeFrameIndex = null;
            if (!readingParameters.OuterFrameEndInLog.IsNull)
            {
                outerScopeFrameIndex = new RdiOuterScopePositionIndex(scopeFrameIdentifier);
                outerScopeFrameIndex.BuildIndexUsingReverseTraversal(reader);
                reader.Seek(readingParameters.FrameStartInLog);
            }

            var context = new RdiScopeWalkingContext(_structuresByComponentMappingId, readingParameters.ScopeTableEntry, outerScopeFrameIndex, scopeFrameIdentifier);
            var walker = new RdiScopeRecordWalker(context);
            var frame = walker.ExtractScopeFrameFromLog(reader, scopeFrameIdentifier);

            // A control flow line still pending when the walk finishes gets a path to Empty, so
            // the last line reached is recorded in the frame.
            if (context.PreviousControlFlowLine != RdiControlFlowLineDurableId.Empty)
                frame.ControlFlowPaths.Add(new RdiControlFlowPath(context.PreviousControlFlowLine, RdiControlFlowLineDurableId.Empty));               

            return frame;
        }

        /// <summary>
        /// Writes every record from the frame start forwards to the debug log until the reader
        /// returns null.
        /// </summary>
        private void dumpAllRecords(RdiFrameReadingParameters readingParameters)
        {
            var reader = new RollingLogReader(_dataLogFileDataCache, readingParameters.FrameStartInLog, _structuresByComponentMappingId, _fieldLimits);

            IBufferedRdiLogRecord record;
            while ((record = reader.TryToReadForwards()) != null)
                Logger.LogLine(LogVerbosity.Debug, record.ToString());
        }

        /// <summary>
        /// Frame count of this exact scope, unlike ReadOuterScopeFrameCount, which climbs to the
        /// outermost parent first.
        /// </summary>
        public uint ReadScopeFrameCount(uint scopeTransientId)
        {
            return _tableFileReader.ReadIndexHead(scopeTransientId).FrameCount;
        }

        /// <summary>
        /// Follows parent links until it reaches a scope whose ParentScopeTransientId is 0, then
        /// returns that outermost scope's frame count. Cancellation is checked at each step.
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
        /// Steps back one record from the frame's start through the thread-filtered reader and
        /// returns that record's frame identifier. It returns Empty when the frame has no exit
        /// record or nothing precedes it, and throws for an index at or beyond the frame count.
        /// </summary>
        public RdiScopeFrameIdentifier GetPreviousScopeFrame(uint scopeTransientId, uint scopeFrameIndex)
        {
            var indexHead = _tableFileReader.ReadIndexHead(scopeTransientId);
            checkFrameIsValid(indexHead, scopeTransientId, scopeFrameIndex);

            var exitedFrameRecord = findExitedScopeFrameIndexRecord(indexHead, scopeFrameIndex);

            if (exitedFrameRecord == null)
                return RdiScopeFrameIdentifier.Empty;

            var reader = new ThreadFilteredRdiLogReader(new RollingLogReader(_dataLogFileDataCache, exitedFrameRecord.Value.FrameStartInLog, _structuresByComponentMappingId, _fieldLimits));
            var frameExitRecord = reader.TryMoveToPrevious();

            if (frameExitRecord == null)
                return RdiScopeFrameIdentifier.Empty;

            return frameExitRecord.ScopeFrameIdentifier;
        }

        public RdiScopeFrame ReadScopeFrame(uint scopeTransientId, uint scopeFrameIndex)
        {
            // Frames passed while climbing. Popping yields them outermost first, which is the
            // order needed to descend afterwards. For frame C inside B inside A, C and then B are
            // pushed, A is rebuilt, then B and then C are popped.
            var parentScopeFrames = new Stack<RdiScopeFrameIdentifier>();

            RdiFrameReadingParameters readingParameters;
            while (true)
            {
                RdiDataRequest.CheckForCancellation();

                var indexHead = _tableFileReader.ReadIndexHead(scopeTransientId);
                checkFrameIsValid(indexHead, scopeTransientId, scopeFrameIndex);

                var exitedFrameRecord = findExitedScopeFrameIndexRecord(indexHead, scopeFrameIndex);

                // Without an exit record only the entry position is known, so the frame is read
                // forwards from its start and the climb stops at this level. With neither record,
                // a placeholder frame carrying the data-limit warning is returned instead of
                // throwing.
                if (exitedFrameRecord == null)
                {
                    var enteredFrameRecord = findEnteredScopeFrameIndexRecord(indexHead, scopeFrameIndex);

                    if (enteredFrameRecord == null)
                    {
                        return new RdiScopeFrame
                            { FrameCountForScope = indexHead.FrameCount,
                              WarningMessage = $"Frame could not be collected without exceeding {RdiMessageHelper.GetDataLimitRestrictionMessage(indexHead)}",
                              Scope = _componentStructure.StartingScopes.GetElementByTransientId(scopeTransientId),
                              FilteredScopeFrameIndex = scopeFrameIndex
                            };
                    }

                    readingParameters = new RdiFrameReadingParameters(scopeTransientId, indexHead, scopeFrameIndex, enteredFrameRecord.Value.FrameStartInLog, default(RdiFilePointer));
                    break;
                }

                // A frame with no parent index is outermost, so its own exit record supplies both
                // positions and the climb ends.
                if (!exitedFrameRecord.Value.ParentScopeFrameIndex.HasValue)
                {
                    readingParameters = new RdiFrameReadingParameters(scopeTransientId, indexHead, scopeFrameIndex, exitedFrameRecord.Value.FrameStartInLog, exitedFrameRecord.Value.OuterFrameEndInLog.Value);
                    break;
                }

                // Otherwise the loop records this frame, moves to the parent's frame index and
                // scope, and repeats the lookup one level up.
                parentScopeFrames.Push(new RdiScopeFrameIdentifier(_componentStructure.ComponentMappingId, scopeTransientId, scopeFrameIndex));
                scopeFrameIndex = exitedFrameRecord.Value.ParentScopeFrameIndex.Value;
                scopeTransientId = _componentStructure.StartingScopes.GetElementByTransientId(scopeTransientId).ParentScopeTransientId;
            }

            var frame = buildCoherentFrame(readingParameters);

            var currentFrame = frame;
            while (parentScopeFrames.Count > 0)
            {
                var lookingFor = parentScopeFrames.Pop();
                // Selects and descends into the sub frame matching the popped identifier. If none
                // matches, currentFrame stays where it is and the next identifier is sought at the
                // same level.
                for(uint i=0; i<currentFrame.SubFrames.Count; i++)
                {
                    if (currentFrame.SubFrames[(int)i].FrameId == lookingFor)
                    {
                        currentFrame.SelectedRelativeSubFramePosition = i;
                        currentFrame = currentFrame.SubFrames[(int)currentFrame.SelectedRelativeSubFramePosition];
                        break;
                    }
                }
            }

            // scopeFrameIndex now holds the index of the outermost frame reached, because the
            // climb replaced the requested value.
            frame.FilteredScopeFrameIndex = scopeFrameIndex;
            return frame;
        }

        /// <summary>
        /// Rebuilds the frame for the outer scope and index in the parameters, then stamps it with
        /// that scope's total frame count.
        /// </summary>
        private RdiScopeFrame buildCoherentFrame(RdiFrameReadingParameters readingParameters)
        {
            var frame = buildOuterScopeFrameFromLogFileContent(readingParameters, new RdiScopeFrameIdentifier(_componentStructure.ComponentMappingId, readingParameters.OuterScopeTransientId, readingParameters.ScopeFrameIndex));
            frame.FrameCountForScope = readingParameters.ScopeTableEntry.FrameCount;
            return frame;
        }

        /// <summary>
        /// Valid indexes run from 0 to FrameCount minus 1. With FrameCount 3, index 3 throws.
        /// </summary>
        private void checkFrameIsValid(RdiScopeTableEntry indexHead, uint scopeTransientId, uint scopeFrameIndex)
        {
            if (scopeFrameIndex >= indexHead.FrameCount)
                throw new RdiReaderException($"Frame index {scopeFrameIndex} does not exist for scope {scopeTransientId}.  Frame count is {indexHead.FrameCount}");
        }

        public RdiFrameSearchResult SearchScopeFrames(RdiDataPointExpandedFilter[] filters)
        {
            // Each filter maps to one data point transient id. The outer scope comes from the
            // first filter alone, so an empty filter array throws when indexing [0].
            var filterDataPointTransientIds = filters.Select(filter => _componentStructure.GetDataPointTransientIdFromPossibleDurableIds(filter.DataPoints)).ToArray();
            var outerScope = _componentStructure.GetOuterScopeForDataPoint(filterDataPointTransientIds[0]);
            var indexHead = _tableFileReader.ReadIndexHead(outerScope.TransientId);

            var result = new RdiFrameSearchResult();
            var frameIndexesToExclude = new HashSet<UInt32>();
            // First pass, over exited frames from newest to oldest, reading each one between its
            // start and its outer end. Their indexes are recorded so the second pass does not
            // rebuild them.
            var recordPosition = indexHead.LastExitedFrame;

            while (!recordPosition.IsNull)
            {
                RdiDataRequest.CheckForCancellation();

                var record = readExitedFrameIndexRecord(recordPosition);
                searchScopeFrame(result.Frames, filters, filterDataPointTransientIds, new RdiFrameReadingParameters(outerScope.TransientId, indexHead, record.ScopeFrameIndex, record.FrameStartInLog, record.OuterFrameEndInLog.Value));
                frameIndexesToExclude.Add(record.ScopeFrameIndex);
                recordPosition = record.PreviousFrameIndexRecord;
            }

            int unsearchableFrameCount = 0;
            // Second pass, over frames with an entry record, where frames that have no exit record
            // are read forwards from their start only.
            recordPosition = indexHead.LastEnteredFrame;
            while(!recordPosition.IsNull)
            {
                RdiDataRequest.CheckForCancellation();

                var record = readEnteredFrameIndexRecord(recordPosition);
                if (!frameIndexesToExclude.Contains(record.ScopeFrameIndex))
                    searchScopeFrame(result.Frames, filters, filterDataPointTransientIds, new RdiFrameReadingParameters(outerScope.TransientId, indexHead, record.ScopeFrameIndex, record.FrameStartInLog, default(RdiFilePointer)));

                recordPosition = record.PreviousFrameIndexRecord;
                // The counter grows for every entered record, skipped or not. With 10 frames and 7
                // entered records, UnsearchableFrameCount becomes 10 - 7 = 3.
                unsearchableFrameCount++;
            }

            result.UnsearchableFrameCount = (int)indexHead.FrameCount - unsearchableFrameCount;
            // Matches were inserted at the front, so the list is in reverse order of visiting.
            // Each frame's FilteredScopeFrameIndex becomes its position in this list, counting
            // from 0.
            for (uint i = 0; i < result.Frames.Count; i++)
                result.Frames[(int)i].FilteredScopeFrameIndex = i;

            return result;
        }

        /// <summary>
        /// Rebuilds the whole frame. A matching frame has its non-matching sub frames stripped and
        /// keeps its index among all frames as UnfilteredScopeFrameIndex before it is inserted at
        /// the front.
        /// </summary>
        private void searchScopeFrame(List<RdiScopeFrame> matchingFrames, RdiDataPointExpandedFilter[] filters, uint[] filterDataPointTransientIds, RdiFrameReadingParameters readingParameters)
        {
            var frame = buildCoherentFrame(readingParameters);

            if (frame.MatchesSearchCriteria(_componentStructure, filters))
            {
                frame.StripUnmatchingSubFrames(filters, filterDataPointTransientIds);
                frame.UnfilteredScopeFrameIndex = readingParameters.ScopeFrameIndex;
                matchingFrames.Insert(0, frame);
            }
        }
    }
}

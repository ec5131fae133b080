/*
 * Decodes one test's array of 64-bit coverage records into line coverage points, mapping each
 * record's document position to a code member and a line index within it. The source line ranges
 * are walked forward in step with the records, so the records must be sorted by position. When the
 * member has changed since it was compiled, the line index is carried forward with the member's
 * line tracker, and records that end up with a negative line are skipped. The constructor moves to
 * the first usable record; callers read the current member and line, build or update a point, and
 * call Next until IsEnd. Ids of classes and methods that start on covered lines are collected
 * along the way.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common.Containers;
using nCrunch.Compiler;
using nCrunch.Core.ProjectItems;
using nCrunch.TestExecution;

namespace nCrunch.Client.Model.CodeCoverage.Indexes.Line
{
    public class LineCoveragePointDecoder : ICoveragePointIterator<LineCoveragePoint>
    {
        private IEnumerator<SourceLineRange> _sourceLineRanges;
        private SourceLineRange _currentRange;
        private readonly IDictionary<MemberId, ModelCodeMember> _codeMembersById;
        private readonly IDictionary<MemberId, int> _compiledFileVersionsById;
        private readonly ModelTest _test;
        private readonly AssemblyClassMethodData _assemblyClassMethodData;
        private ModelCodeMember _currentCodeMember;
        private int _currentCompiledCodeMemberVersion;
        private int _currentLineIndex;
        /// <summary>
        /// Index into _encodedLines of the current record; it reaches _encodedLines.Length at the
        /// end.
        /// </summary>
        private int _iteratorIndex;
        private uint _currentExecutionTime;
        private long[] _encodedLines;

        public LineCoveragePointDecoder(ModelTest test,
                                                ComponentSourceLineMap sourceLineMap,
                                                IDictionary<MemberId, ModelCodeMember> codeMembersById, 
                                                IDictionary<MemberId, int> compiledFileVersionsById, 
                                                AssemblyClassMethodData assemblyClassMethodData,
                                                long[] encodedLines)
        {
            _assemblyClassMethodData = assemblyClassMethodData;
            _test = test;
            _compiledFileVersionsById = compiledFileVersionsById;
            _codeMembersById = codeMembersById;
            _sourceLineRanges = sourceLineMap.GetSourceLineRanges().GetEnumerator();
            _encodedLines = encodedLines;

            CoveredClassMethodIds = new HashSet<ulong>();
            // Starts at -1 so the first Next call moves to record 0.
            _iteratorIndex = -1;
            Next();
        }

        public HashSet<ulong> CoveredClassMethodIds { get; }

        private void decodeLine(long encodedLine)
        {
            // Upper 32 bits hold the document position and lower 32 bits the time; (5L << 32) |
            // 100 gives position 5 and time 100.
            var locationInSourceDocument = (int) (encodedLine >> 32);
            _currentExecutionTime = (uint) encodedLine;

            // Advances through the source ranges, which assumes the encoded lines are sorted by
            // position. Running past the last range throws a CoverageMappingException.
            while (_currentRange == null || locationInSourceDocument >= _currentRange.FileEnd)
            {
                if (!_sourceLineRanges.MoveNext())
                {
                    throw new CoverageMappingException("Covered line lies beyond the last source line range: " + locationInSourceDocument);
                }
                _currentRange = _sourceLineRanges.Current;
                // Clearing the member forces a lookup for the newly entered range.
                _currentCodeMember = null;
            }

            if (_currentCodeMember == null)
            {
                _currentCodeMember = _codeMembersById.TryGet(_currentRange.CodeFileIdentifier);
                if (_currentCodeMember == null)
                {
                    throw new CoverageMappingException("Code member was reported with coverage but does not exist on client: " + _currentRange.CodeFileIdentifier);
                }
                _currentCompiledCodeMemberVersion = _compiledFileVersionsById[_currentRange.CodeFileIdentifier];
            }

            _currentLineIndex = locationInSourceDocument - _currentRange.FileStart;

            var currentVersion = _currentCodeMember.CodeMember.Version;
            // Mapping only happens when the compiled version is older than the member's current
            // version. A negative result makes Next skip the record.
            if (_currentCompiledCodeMemberVersion < currentVersion)
            {
                _currentLineIndex = _currentCodeMember.CodeMember.LineTracker.UpdateLineToSpecificVersion(_currentCompiledCodeMemberVersion, currentVersion, _currentLineIndex);
            }

            // keep track of the classes and methods we execute
            if (_assemblyClassMethodData != null)
            {
                // Adds into CoveredClassMethodIds the ids of classes and methods that start on
                // this line, passing the index plus one.
                _assemblyClassMethodData.GetClassMethodsStartingOnLine(_currentCodeMember.Id, _currentLineIndex + 1, CoveredClassMethodIds);
            }

        }

        public int CurrentLineIndex => _currentLineIndex;

        public ModelCodeMember CurrentCodeMember => _currentCodeMember;

        /// <summary>
        /// Skips records whose line index is negative. When the records run out it returns with
        /// IsEnd true, and the current member and line still describe the last decoded record.
        /// </summary>
        public void Next()
        {
            do
            {
                _iteratorIndex++;
                if (_iteratorIndex >= _encodedLines.Length)
                {
                    return;
                }
                decodeLine(_encodedLines[_iteratorIndex]);
            } while (_currentLineIndex < 0);
        }

        public bool IsEnd => _iteratorIndex >= _encodedLines.Length;

        public LineCoveragePoint GetCoveragePoint()
        {
            return new LineCoveragePoint(_test, _currentCodeMember, _currentLineIndex, _currentExecutionTime);
        }

        /// <summary>
        /// Returns true only when the time actually changed, so the caller can tell whether the
        /// point was modified.
        /// </summary>
        public bool TryUpdateCoveragePoint(LineCoveragePoint point)
        {
            if (point.ExecutionTime != _currentExecutionTime)
            {
                point.ExecutionTime = _currentExecutionTime;
                return true;
            }
            return false;
        }
    }
}

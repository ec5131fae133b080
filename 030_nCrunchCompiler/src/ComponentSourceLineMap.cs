using System;
using System.Collections.Generic;
using nCrunch.TestExecution;

namespace nCrunch.Compiler
{
    /// <summary>
    /// Lays the lines of all code files of a component end to end, so each source line has one
    /// coverage marker index: the first file's lines come first, then the next file's.
    /// </summary>
    [Serializable]
    public class ComponentSourceLineMap
    {
        private readonly Dictionary<MemberId, SourceLineRange> _rangesByCodeFileId = new Dictionary<MemberId, SourceLineRange>();
        private readonly List<SourceLineRange> _ranges = new List<SourceLineRange>();

        public int CountOfAllLines { get; private set; }

        public void AddCodeFileToMap(MemberId codeFileId, int numberOfLines)
        {
            var range = new SourceLineRange
            {
                CodeFileIdentifier = codeFileId,
                FileStart = CountOfAllLines,
                FileEnd = CountOfAllLines + numberOfLines
            };

            _rangesByCodeFileId[codeFileId] = range;
            _ranges.Add(range);
            CountOfAllLines += numberOfLines;
        }

        /// <summary>
        /// Null for a file that is not in the map.
        /// </summary>
        public SourceLineRange GetSourceLineRangeForCodeFile(MemberId codeFileId)
        {
            SourceLineRange range;
            return _rangesByCodeFileId.TryGetValue(codeFileId, out range) ? range : null;
        }

        public IEnumerable<SourceLineRange> GetSourceLineRanges()
        {
            return _ranges;
        }
    }
}

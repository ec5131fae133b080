/*
 * Builds one per-line coverage view for several code members that share a file, merging their
 * line, exception and entry coverage into arrays indexed by line. All merging happens once, in the
 * constructor, and the getters then only read those arrays. Line points are keyed by test, so a
 * test covering the same line through several members yields one point whose execution time is the
 * sum. Covering tests and their names are computed lazily on first access and cached.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model.CodeCoverage.Indexes.Entry;
using nCrunch.Client.Model.CodeCoverage.Indexes.Exception;
using nCrunch.Client.Model.CodeCoverage.Indexes.Line;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Compiler.RuntimeDataInspection;

namespace nCrunch.Client.Model.CodeCoverage.UI
{
    public class DeduplicatedMergedDocumentSource : ICoverageDocumentSource 
    {
        private readonly IEnumerable<ModelCodeMember> _codeMembers;
        private readonly CoverageDatabase _coverageDatabase;
        /// <summary>
        /// Each array has LineCount slots. A slot stays null when no member supplied points for
        /// that line, and the getters pass that null through.
        /// </summary>
        private List<EntryCoveragePoint>[] _entryCoveragePoints;
        private List<ExceptionCoveragePoint>[] _exceptionCoveragePoints;
        /// <summary>
        /// Per line, maps each test to its single merged point. This keying is what removes
        /// duplicates when members overlap.
        /// </summary>
        private Dictionary<ModelTest, MergedLineCoveragePoint>[] _lineCoveragePoints;
        private HashSet<ModelTest> _coveringTests;
        private HashSet<TestName> _coveringTestNames;
        /// <summary>
        /// Holds one scope per line. The first member, in enumeration order, that supplies a
        /// non-null scope for a line wins.
        /// </summary>
        private RdiScope[] _startingScopes;
        private RdiScope[] _endingScopes;

        /// <summary>
        /// LineCount is the longest member's line array, so shorter members leave trailing slots
        /// empty. LINQ Max and First throw on an empty member sequence, and FilePath is taken from
        /// the first member only.
        /// </summary>
        public DeduplicatedMergedDocumentSource(IEnumerable<ModelCodeMember> codeMembersToMerge, CoverageDatabase coverageDatabase)
        {
            _coverageDatabase = coverageDatabase;
            _codeMembers = codeMembersToMerge;
            LineCount = _codeMembers.Max(m => coverageDatabase.GetLineCoverageForCodeMember(m).Length);
            FilePath = _codeMembers.First().FilePath;
            mergeCoverage(coverageDatabase);
        }

        /// <summary>
        /// Must run after LineCount is set, because every array is sized from it.
        /// </summary>
        private void mergeCoverage(CoverageDatabase coverageDatabase)
        {
            _lineCoveragePoints = new Dictionary<ModelTest, MergedLineCoveragePoint>[LineCount];
            _exceptionCoveragePoints = new List<ExceptionCoveragePoint>[LineCount];
            _entryCoveragePoints = new List<EntryCoveragePoint>[LineCount];

            _startingScopes = new RdiScope[LineCount];
            _endingScopes = new RdiScope[LineCount];

            foreach (var member in _codeMembers)
            {
                var resultLineCoverage = coverageDatabase.GetLineCoverageForCodeMember(member);
                var resultExceptions = coverageDatabase.GetExceptionCoverageForCodeMember(member);
                var resultEntries = coverageDatabase.GetEntryCoverageForCodeMember(member);

                if (resultLineCoverage != null)
                {
                    // Iterates to this member's own length, so a shorter member only fills
                    // the lines it has.
                    for (var p = 0; p < resultLineCoverage.Length; p++)
                    {
                        var lineCoveragePoints = resultLineCoverage[p];
                        var exceptionCoveragePoints = resultExceptions[p];
                        var entryCoveragePoints = resultEntries[p];

                        // Later members can fill a slot only while it still reports IsNull, which
                        // keeps the earliest scope found.
                        if (_startingScopes[p].IsNull)
                            _startingScopes[p] = coverageDatabase.GetScopesStartingOnMemberLine(member, p).FirstOrDefault();

                        if (_endingScopes[p].IsNull)
                            _endingScopes[p] = coverageDatabase.GetScopesEndingOnMemberLine(member, p).FirstOrDefault();

                        // Entry and exception points are appended without any duplicate check, so
                        // overlapping members can contribute repeated entries.
                        if (entryCoveragePoints != null)
                        {
                            if (_entryCoveragePoints[p] == null)
                                _entryCoveragePoints[p] = new List<EntryCoveragePoint>();

                            _entryCoveragePoints[p].AddRange(entryCoveragePoints);
                        }

                        if (exceptionCoveragePoints != null)
                        {
                            if (_exceptionCoveragePoints[p] == null)
                                _exceptionCoveragePoints[p] = new List<ExceptionCoveragePoint>();

                            _exceptionCoveragePoints[p].AddRange(exceptionCoveragePoints);
                        }

                        if (lineCoveragePoints != null)
                        {
                            var lineCoverage = _lineCoveragePoints[p];

                            if (lineCoverage == null)
                                _lineCoveragePoints[p] = lineCoverage = new Dictionary<ModelTest, MergedLineCoveragePoint>();

                            foreach (var tcp in lineCoveragePoints)
                            {
                                // Example: test T covers this line in member A with time 3 and in
                                // member B with time 2. The first visit creates a point with 3,
                                // and the second finds it and raises it to 5.
                                var existing = lineCoverage.TryGet(tcp.Test);

                                if (existing != null)
                                {
                                    existing.ExecutionTime += tcp.ExecutionTime;
                                }
                                else
                                    lineCoverage[tcp.Test] = new MergedLineCoveragePoint
                                    {
                                        ExecutionTime = tcp.ExecutionTime,
                                        Test = tcp.Test,
                                    };
                            }
                        }
                    }
                }
            }
        }

        public FilePath FilePath { get; }

        public IEnumerable<ModelTest> CoveringTests
        {
            get
            {
                // Built once; later changes in the database are not reflected in the cached set.
                // The set merges tests that cover more than one member.
                if (_coveringTests == null)
                    _coveringTests = new HashSet<ModelTest>(_codeMembers.SelectMany(_coverageDatabase.GetTestsCoveringCodeMember));

                return _coveringTests;
            }
        }

        public int LineCount { get; }

        public IEnumerable<IVisibleLineCoveragePoint> GetLineCoveragePoints(int lineIndex)
        {
            // Indexes past LineCount return null rather than throwing. A negative index still
            // throws.
            if (lineIndex >= _lineCoveragePoints.Length)
                return null;

            var coveragePoints = _lineCoveragePoints[lineIndex];
            if (coveragePoints == null)
                return null;

            return coveragePoints.Values.Cast<IVisibleLineCoveragePoint>();
        }

        public IEnumerable<ExceptionCoveragePoint> GetExceptionCoveragePoints(int lineIndex)
        {
            if (lineIndex >= _lineCoveragePoints.Length)
                return null;

            return _exceptionCoveragePoints[lineIndex];
        }

        public IEnumerable<EntryCoveragePoint> GetEntryCoveragePoints(int lineIndex)
        {
            if (lineIndex >= _lineCoveragePoints.Length)
                return null;

            return _entryCoveragePoints[lineIndex];
        }

        /// <summary>
        /// No bounds check here, so lineIndex must be in the range 0 to LineCount minus 1.
        /// </summary>
        public RdiScope GetFirstScopeStartingOnLine(int lineIndex)
        {
            return _startingScopes[lineIndex];
        }

        public RdiScope GetFirstScopeEndingOnLine(int lineIndex)
        {
            return _endingScopes[lineIndex];
        }

        public HashSet<TestName> CoveringTestNames
        {
            get
            {
                // Derived from CoveringTests, so it also fills that cache if it is still empty.
                if (_coveringTestNames == null) 
                    _coveringTestNames = CoveringTests.Select(t => t.TestName).ToHashSet();

                return _coveringTestNames;
            }
        }
    }
}

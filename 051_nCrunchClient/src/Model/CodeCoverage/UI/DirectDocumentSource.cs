/*
 * Serves coverage for a single code member by holding the per-line arrays the coverage database
 * returns for it, with no merging. Line, exception and entry points are fetched once in the
 * constructor, while scopes are queried from the database on each call. Covering tests and their
 * names are cached lazily on first access.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model.CodeCoverage.Indexes;
using nCrunch.Client.Model.CodeCoverage.Indexes.Entry;
using nCrunch.Client.Model.CodeCoverage.Indexes.Exception;
using nCrunch.Client.Model.CodeCoverage.Indexes.Line;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Compiler.RuntimeDataInspection;

namespace nCrunch.Client.Model.CodeCoverage.UI
{
    public class DirectDocumentSource : ICoverageDocumentSource
    {
        private readonly ModelCodeMember _codeMember;
        private readonly CoverageDatabase _coverageDatabase;
        private readonly MemberCoveragePointList<LineCoveragePoint>[] _lineCoveragePoints;
        private readonly MemberCoveragePointList<ExceptionCoveragePoint>[] _exceptionCoveragePoints;
        private readonly MemberCoveragePointList<EntryCoveragePoint>[] _entryCoveragePoints;
        private HashSet<ModelTest> _coveringTests;
        private HashSet<TestName> _coveringTestNames;

        /// <summary>
        /// LineCount comes from the line coverage array, so that array must be non-null. The
        /// exception and entry arrays are indexed with the same line numbers.
        /// </summary>
        public DirectDocumentSource(ModelCodeMember codeMember, CoverageDatabase coverageDatabase)
        {
            _coverageDatabase = coverageDatabase;
            _codeMember = codeMember;

            _lineCoveragePoints = _coverageDatabase.GetLineCoverageForCodeMember(_codeMember);
            _exceptionCoveragePoints = _coverageDatabase.GetExceptionCoverageForCodeMember(_codeMember);
            _entryCoveragePoints = _coverageDatabase.GetEntryCoverageForCodeMember(_codeMember);

            LineCount = _lineCoveragePoints.Length;
            FilePath = codeMember.FilePath;
        }

        public IEnumerable<ModelTest> CoveringTests
        {
            get
            {
                // Returns the database's own set for the member, cached after the first call and
                // not refreshed later.
                if (_coveringTests == null)
                    _coveringTests = _coverageDatabase.GetTestsCoveringCodeMember(_codeMember);

                return _coveringTests;
            }
        }

        public HashSet<TestName> CoveringTestNames
        {
            get
            {
                if (_coveringTestNames == null)
                    _coveringTestNames = CoveringTests.Select(t => t.TestName).ToHashSet();

                return _coveringTestNames;
            }
        }

        public int LineCount { get; }
        public FilePath FilePath { get; }

        /// <summary>
        /// Unlike the merged source, this does no bounds check, so lineIndex must be below
        /// LineCount or the array access throws. A null slot means no coverage on that line.
        /// </summary>
        public IEnumerable<IVisibleLineCoveragePoint> GetLineCoveragePoints(int lineIndex)
        {
            var lineCoveragePoints = _lineCoveragePoints[lineIndex];
            if (lineCoveragePoints == null)
                return null;

            return lineCoveragePoints.Cast<IVisibleLineCoveragePoint>();
        }

        public IEnumerable<ExceptionCoveragePoint> GetExceptionCoveragePoints(int lineIndex)
        {
            return _exceptionCoveragePoints[lineIndex];
        }

        public IEnumerable<EntryCoveragePoint> GetEntryCoveragePoints(int lineIndex)
        {
            return _entryCoveragePoints[lineIndex];
        }

        /// <summary>
        /// Queries the database on every call and takes the first scope, or the default RdiScope
        /// when none starts on this line.
        /// </summary>
        public RdiScope GetFirstScopeStartingOnLine(int lineIndex)
        {
            return _coverageDatabase.GetScopesStartingOnMemberLine(_codeMember, lineIndex).FirstOrDefault();
        }

        public RdiScope GetFirstScopeEndingOnLine(int lineIndex)
        {
            return _coverageDatabase.GetScopesEndingOnMemberLine(_codeMember, lineIndex).FirstOrDefault();
        }
    }
}

/*
 * Presents the coverage of several code members as one document, reading line, exception and entry
 * points, scopes and covering tests from the coverage database for each member in turn. Per-line
 * results combine every member that has data on that line, while scope lookups return the first
 * member's match. The file path is taken from the first member only.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Client.Model.CodeCoverage.Indexes.Line;

namespace nCrunch.Client.Model.CodeCoverage.UI
{
    public class SimplifiedMergedDocumentSource : ICoverageDocumentSource
    {
        /// <summary>
        /// Enumerated again on every query; the constructor also needs it non-empty, since Max and
        /// First throw on an empty sequence.
        /// </summary>
        private IEnumerable<ModelCodeMember> _codeMembers;
        private CoverageDatabase _coverageDatabase;
        private HashSet<nCrunch.Common.TestName> _coveringTestNames;

        public SimplifiedMergedDocumentSource(IEnumerable<ModelCodeMember> codeMembersToMerge, CoverageDatabase coverageDatabase)
        {
            _coverageDatabase = coverageDatabase;
            _codeMembers = codeMembersToMerge;
            // The merged length is the longest member's line array; the per-line getters below
            // skip a shorter member past its end.
            LineCount = codeMembersToMerge.Max(m => coverageDatabase.GetLineCoverageForCodeMember(m).Length);
            FilePath = _codeMembers.First().FilePath;
        }

        public FilePath FilePath { get; }

        /// <summary>
        /// Yields tests member by member with no deduplication, so a test covering two members
        /// appears twice.
        /// </summary>
        public IEnumerable<ModelTest> CoveringTests
        {
            get
            {
                foreach (var codeMember in _codeMembers)
                {
                    foreach (var test in _coverageDatabase.GetTestsCoveringCodeMember(codeMember))
                    {
                        yield return test;
                    }
                }
            }
        }

        public int LineCount { get; }

        /// <summary>
        /// Returns null past LineCount or when no member has a list for the line; otherwise it
        /// returns the lists of every member that has one, chained lazily with Concat.
        /// </summary>
        public IEnumerable<IVisibleLineCoveragePoint> GetLineCoveragePoints(int lineIndex)
        {
            if (lineIndex >= LineCount)
            {
                return null;
            }

            IEnumerable<IVisibleLineCoveragePoint> points = null;
            foreach (var codeMember in _codeMembers)
            {
                var lineCoverage = _coverageDatabase.GetLineCoverageForCodeMember(codeMember);
                var coverage = lineIndex < lineCoverage.Length ? lineCoverage[lineIndex] : null;
                if (coverage != null)
                {
                    if (points == null)
                    {
                        points = coverage;
                    }
                    else
                    {
                        points = points.Concat(coverage);
                    }
                }
            }
            return points;
        }

        /// <summary>
        /// Lazy iterator yielding exception points from each member in member order, and nothing
        /// past LineCount.
        /// </summary>
        public IEnumerable<nCrunch.Client.Model.CodeCoverage.Indexes.Exception.ExceptionCoveragePoint> GetExceptionCoveragePoints(int lineIndex)
        {
            if (lineIndex >= LineCount)
            {
                yield break;
            }

            foreach (var codeMember in _codeMembers)
            {
                var exceptionCoverage = _coverageDatabase.GetExceptionCoverageForCodeMember(codeMember);
                var coverage = lineIndex < exceptionCoverage.Length ? exceptionCoverage[lineIndex] : null;
                if (coverage != null)
                {
                    foreach (var point in coverage)
                    {
                        yield return point;
                    }
                }
            }
        }

        /// <summary>
        /// Same pattern as the exception lookup, for entry points.
        /// </summary>
        public IEnumerable<nCrunch.Client.Model.CodeCoverage.Indexes.Entry.EntryCoveragePoint> GetEntryCoveragePoints(int lineIndex)
        {
            if (lineIndex >= LineCount)
            {
                yield break;
            }

            foreach (var codeMember in _codeMembers)
            {
                var entryCoverage = _coverageDatabase.GetEntryCoverageForCodeMember(codeMember);
                var coverage = lineIndex < entryCoverage.Length ? entryCoverage[lineIndex] : null;
                if (coverage != null)
                {
                    foreach (var point in coverage)
                    {
                        yield return point;
                    }
                }
            }
        }

        /// <summary>
        /// Checks members in order and returns the first non-null scope found, or default(RdiScope)
        /// when none starts on the line.
        /// </summary>
        public RdiScope GetFirstScopeStartingOnLine(int lineIndex)
        {
            foreach (var codeMember in _codeMembers)
            {
                var scope = _coverageDatabase.GetScopesStartingOnMemberLine(codeMember, lineIndex).FirstOrDefault();
                if (!scope.IsNull)
                {
                    return scope;
                }
            }
            return default(RdiScope);
        }

        /// <summary>
        /// Mirror of the start lookup, for scopes ending on the line.
        /// </summary>
        public RdiScope GetFirstScopeEndingOnLine(int lineIndex)
        {
            foreach (var codeMember in _codeMembers)
            {
                var scope = _coverageDatabase.GetScopesEndingOnMemberLine(codeMember, lineIndex).FirstOrDefault();
                if (!scope.IsNull)
                {
                    return scope;
                }
            }
            return default(RdiScope);
        }

        /// <summary>
        /// Built on first read from every member's covering tests, deduplicated by name, and then
        /// cached for the life of this object.
        /// </summary>
        public HashSet<TestName> CoveringTestNames
        {
            get
            {
                if (_coveringTestNames == null)
                {
                    _coveringTestNames = new HashSet<TestName>();

                    foreach (var codeMember in _codeMembers)
                    {
                        foreach (var test in _coverageDatabase.GetTestsCoveringCodeMember(codeMember))
                        {
                            _coveringTestNames.Add(test.TestName);
                        }
                    }                    
                }

                return _coveringTestNames;
            }
        }
    }
}

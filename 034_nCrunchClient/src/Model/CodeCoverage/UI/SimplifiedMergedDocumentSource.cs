/*
 * Presents the line, exception and entry coverage of several code members as one document, so
 * per-line data reads as if it came from a single source. The constructor fixes the line count and
 * file path once. Each per-line query then walks the members in the order given, asks the coverage
 * database for that member's arrays, and merges what it finds. Scope lookups stop at the first
 * member that yields one, while covering test names are gathered once and cached.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model.CodeCoverage.Indexes.Line;
using nCrunch.Client.Model.CodeCoverage.Indexes.Exception;
using nCrunch.Client.Model.CodeCoverage.Indexes.Entry;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Compiler.RuntimeDataInspection;

namespace nCrunch.Client.Model.CodeCoverage.UI
{
    public class SimplifiedMergedDocumentSource : ICoverageDocumentSource
    {
        private IEnumerable<ModelCodeMember> _codeMembers;
        private CoverageDatabase _coverageDatabase;

        public SimplifiedMergedDocumentSource(IEnumerable<ModelCodeMember> codeMembersToMerge, CoverageDatabase coverageDatabase)
        {
            _coverageDatabase = coverageDatabase;
            _codeMembers = codeMembersToMerge;

            // The line count is the longest member array, e.g. lengths 10 and 14 give 14; an empty
            // member sequence makes Max and First throw.
            LineCount = _codeMembers.Max(m => coverageDatabase.GetLineCoverageForCodeMember(m).Length);
            // The path comes from the first member only.
            FilePath = _codeMembers.First().FilePath;
        }

        public FilePath FilePath { get; }

        public IEnumerable<ModelTest> CoveringTests
        {
            get
            {
                // A test covering several members is yielded once per member, and the database is
                // queried again on every enumeration.
                return _codeMembers.SelectMany(m => _coverageDatabase.GetTestsCoveringCodeMember(m));
            }
        }

        public int LineCount { get; }

        public IEnumerable<IVisibleLineCoveragePoint> GetLineCoveragePoints(int lineIndex)
        {
            // Returns null rather than an empty sequence, both here and when no member has points
            // on the line.
            if (lineIndex >= LineCount)
                return null;                

            IEnumerable<IVisibleLineCoveragePoint> result = null;

            foreach (var m in _codeMembers)
            {
                // A member whose array is shorter than the shared line count has nothing here.
                var lineCoverage = _coverageDatabase.GetLineCoverageForCodeMember(m);
                var lineCheckPoints = lineIndex < lineCoverage.Length ? lineCoverage[lineIndex] : null;

                if (lineCheckPoints != null)
                {
                    if (result == null)
                        result = lineCheckPoints;
                    else
                        result = result.Concat(lineCheckPoints);                    
                }
            }

            return result;
        }

        public IEnumerable<ExceptionCoveragePoint> GetExceptionCoveragePoints(int lineIndex)
        {
            // Being an iterator, this bounds check only runs when enumeration starts.
            if (lineIndex >= LineCount)
                yield break;

            foreach (var m in _codeMembers)
            {
                var exceptionCoverage = _coverageDatabase.GetExceptionCoverageForCodeMember(m);
                var lineCheckPoints = lineIndex < exceptionCoverage.Length ? exceptionCoverage[lineIndex] : null;

                if (lineCheckPoints != null)
                    foreach (var p in lineCheckPoints)
                        yield return p;
            }
        }

        public IEnumerable<EntryCoveragePoint> GetEntryCoveragePoints(int lineIndex)
        {
            if (lineIndex >= LineCount)
                yield break;

            foreach (var m in _codeMembers)
            {
                var entryCoverage = _coverageDatabase.GetEntryCoverageForCodeMember(m);
                var lineCheckPoints = lineIndex < entryCoverage.Length ? entryCoverage[lineIndex] : null;

                if (lineCheckPoints != null)
                    foreach (var p in lineCheckPoints)
                        yield return p;
            }
        }

        public RdiScope GetFirstScopeStartingOnLine(int lineIndex)
        {
            foreach (var m in _codeMembers)
            {
                // Member order decides which scope wins; RdiScope.Empty is returned when no member
                // has one.
                var memberScope = _coverageDatabase.GetScopesStartingOnMemberLine(m, lineIndex).FirstOrDefault();
                if (!memberScope.IsNull)
                    return memberScope;
            }

            return RdiScope.Empty;
        }

        public RdiScope GetFirstScopeEndingOnLine(int lineIndex)
        {
            foreach (var m in _codeMembers)
            {
                var memberScope = _coverageDatabase.GetScopesEndingOnMemberLine(m, lineIndex).FirstOrDefault();
                if (!memberScope.IsNull)
                    return memberScope;
            }

            return RdiScope.Empty;
        }

        private HashSet<TestName> _coveringTestNames;

        public HashSet<TestName> CoveringTestNames
        {
            get
            {
                // Built on first access and never rebuilt, so later database changes are not seen;
                // callers share and can alter the same set.
                if (_coveringTestNames == null)
                {
                    _coveringTestNames = new HashSet<TestName>();
                    foreach (var m in _codeMembers)
                    {                        
                        foreach (var t in _coverageDatabase.GetTestsCoveringCodeMember(m))
                        {
                            // The set keeps one entry per test name even when several members are
                            // covered by the same test.
                            _coveringTestNames.Add(t.TestName);
                        }
                    }
                }
                return _coveringTestNames;
            }
        }
    }



}

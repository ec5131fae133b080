/*
 * Builds one coverage view over a set of code members that share a file, by merging each member's
 * per-line data from the coverage database into arrays indexed by line. All merging happens once,
 * in the constructor, so the per-line getters only read the arrays that were filled then. Line
 * coverage is kept as one point per test per line, with execution times added together across
 * members, while entry and exception points are concatenated and only the first scope found per
 * line is kept. The covering tests and their names are worked out on first read and cached.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model.CodeCoverage.Indexes.Entry;
using nCrunch.Client.Model.CodeCoverage.Indexes.Exception;
using nCrunch.Client.Model.CodeCoverage.Indexes.Line;
using nCrunch.Client.Utility;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Compiler.RuntimeDataInspection;

namespace nCrunch.Client.Model.CodeCoverage.UI
{
    public class MergedDocumentSource : ICoverageDocumentSource
    {
        IEnumerable<ModelCodeMember> codeMembersToMerge;
        CoverageDatabase coverageDatabase;

        /// <summary>
        /// Each per-line slot stays null when no member supplied data for that line, and the
        /// getters return that null unchanged.
        /// </summary>
        List<EntryCoveragePoint>[] entryPointsByLine;
        List<ExceptionCoveragePoint>[] exceptionPointsByLine;

        /// <summary>
        /// Per line, maps each test to its single merged point, so a test covering the same line in
        /// two members appears once.
        /// </summary>
        Dictionary<ModelTest,MergedLineCoveragePoint>[] lineCoverageByLine;

        private HashSet<ModelTest> coveringTests;
        private HashSet<TestName> coveringTestNames;

        private RdiScope[] scopesStartingByLine;
        private RdiScope[] scopesEndingByLine;

        private readonly FilePath mergedDocumentPath;
        private readonly int lineCount;

        public MergedDocumentSource(IEnumerable<ModelCodeMember> codeMembersToMerge, CoverageDatabase coverageDatabase)
        {
            this.codeMembersToMerge = codeMembersToMerge;
            this.coverageDatabase = coverageDatabase;

            // The array length is one past the highest end line, so the largest end line is itself
            // a valid index; an empty member sequence makes Max throw here, and the path is taken
            // from the first member alone.
            this.lineCount = codeMembersToMerge.Max(m => m.LineSpan.EndLine) + 1;
            this.mergedDocumentPath = codeMembersToMerge.First().FilePath;

            MergeCoveragePoints(coverageDatabase);
        }

        private void MergeCoveragePoints(CoverageDatabase coverageDatabase)
        {
            lineCoverageByLine = new Dictionary<ModelTest, MergedLineCoveragePoint>[this.LineCount];
            exceptionPointsByLine = new List<ExceptionCoveragePoint>[this.LineCount];
            entryPointsByLine = new List<EntryCoveragePoint>[this.LineCount];
            scopesStartingByLine = new RdiScope[this.LineCount];
            scopesEndingByLine = new RdiScope[this.LineCount];

            foreach (var codeMember in this.codeMembersToMerge)
            {
                var lineCoverage = coverageDatabase.GetLineCoverageForCodeMember(codeMember);
                var exceptionCoverage = coverageDatabase.GetExceptionCoverageForCodeMember(codeMember);
                var entryCoverage = coverageDatabase.GetEntryCoverageForCodeMember(codeMember);

                // A member without line coverage is skipped completely, including its entry
                // points, exception points and scopes.
                if (lineCoverage == null)
                    continue;

                // Each member's coverage arrays are indexed over the merged line count, but no
                // further than the member's own length.
                for (int i = 0; i < this.LineCount && i < lineCoverage.Length; i++)
                {
                    var lineCoveragePointsForLine = lineCoverage[i];
                    var exceptionCoveragePointsForLine = exceptionCoverage[i];
                    var entryCoveragePointsForLine = entryCoverage[i];

                    // A scope is only looked up while the slot is still null, so the first member
                    // in enumeration order that reports a scope for this line keeps it.
                    if (scopesStartingByLine[i].IsNull)
                        scopesStartingByLine[i] = coverageDatabase.GetScopesStartingOnMemberLine(codeMember, i).FirstOrDefault();

                    if (scopesEndingByLine[i].IsNull)
                        scopesEndingByLine[i] = coverageDatabase.GetScopesEndingOnMemberLine(codeMember, i).FirstOrDefault();

                    if (entryCoveragePointsForLine != null)
                    {
                        if (entryPointsByLine[i] == null)
                            entryPointsByLine[i] = new List<EntryCoveragePoint>();

                        entryPointsByLine[i].AddRange(entryCoveragePointsForLine);
                    }

                    if (exceptionCoveragePointsForLine != null)
                    {
                        if (exceptionPointsByLine[i] == null)
                            exceptionPointsByLine[i] = new List<ExceptionCoveragePoint>();

                        exceptionPointsByLine[i].AddRange(exceptionCoveragePointsForLine);
                    }

                    // This check comes after the entry and exception points are copied, so those
                    // are still merged for lines with no line coverage.
                    if (lineCoveragePointsForLine == null)
                        continue;

                    var mergedLineCoverageDictionary = lineCoverageByLine[i];

                    if (mergedLineCoverageDictionary == null)
                        lineCoverageByLine[i] = mergedLineCoverageDictionary = new Dictionary<ModelTest, MergedLineCoveragePoint>();

                    // When the same test covers this line in several members, execution times add
                    // up: 3 in one member and 2 in another give one point with 5.
                    foreach (var testCoverageOnCurrentLine in lineCoveragePointsForLine)
                    {
                        var existingPoint = mergedLineCoverageDictionary.TryGet(testCoverageOnCurrentLine.Test);
                        if (existingPoint != null)
                        {
                            existingPoint.ExecutionTime += testCoverageOnCurrentLine.ExecutionTime;
                        }
                        else
                        {
                            mergedLineCoverageDictionary[testCoverageOnCurrentLine.Test] = new MergedLineCoveragePoint
                                                                                           {
                                                                                               ExecutionTime = testCoverageOnCurrentLine.ExecutionTime,
                                                                                               Test = testCoverageOnCurrentLine.Test
                                                                                           };
                        }
                    }
                }
            }
        }

        public FilePath FilePath
        {
            get
            {
                return mergedDocumentPath;
            }
        }

        public HashSet<ModelTest> CoveringTests
        {
            get
            {
                // Built on first read and cached, so later reads return the same set; the HashSet
                // drops a test that covers several members.
                if (coveringTests == null)
                {
                    coveringTests = new HashSet<ModelTest>(
                        this.codeMembersToMerge.SelectMany(this.coverageDatabase.GetTestsCoveringCodeMember));
                }

                return coveringTests;
            }
        }

        public int LineCount
        {
            get
            {
                return this.lineCount;
            }
        }

        public IEnumerable<IVisibleLineCoveragePoint> GetLineCoveragePoints(int lineIndex)
        {
            // Past the end this returns null, not an empty sequence, as it also does for a line
            // with no coverage.
            if (lineIndex >= this.lineCoverageByLine.Length)
                return null;

            var coveragePointForLine = this.lineCoverageByLine[lineIndex];
            if (coveragePointForLine == null)
                return null;

            return coveragePointForLine.Values.Cast<IVisibleLineCoveragePoint>();
        }

        public IEnumerable<ExceptionCoveragePoint> GetExceptionCoveragePoints(int lineIndex)
        {
            // The bounds check uses the line coverage array, which works because all per-line
            // arrays share the length LineCount.
            if (lineIndex >= this.lineCoverageByLine.Length)
                return null;

            return this.exceptionPointsByLine[lineIndex];
        }

        public IEnumerable<EntryCoveragePoint> GetEntryCoveragePoints(int lineIndex)
        {
            if (lineIndex >= this.lineCoverageByLine.Length)
                return null;

            return this.entryPointsByLine[lineIndex];
        }

        /// <summary>
        /// Unlike the other getters there is no bounds check, so lineIndex must lie between 0 and
        /// LineCount minus one.
        /// </summary>
        public RdiScope GetFirstScopeStartingOnLine(int lineIndex)
        {
            return this.scopesStartingByLine[lineIndex];
        }

        public RdiScope GetFirstScopeEndingOnLine(int lineIndex)
        {
            return this.scopesEndingByLine[lineIndex];
        }

        public HashSet<TestName> CoveringTestNames
        {
            get
            {
                // Built from CoveringTests, so reading this also fills and caches that set.
                if (coveringTestNames == null)
                    coveringTestNames = this.CoveringTests.Select(t => t.Name).ToHashSet();

                return coveringTestNames;
            }
        }
    }
}

/*
 * Computes line coverage counts for one code member from the coverage database, optionally
 * counting only the tests in a filter set. Each entry in the line array is one code line: a null
 * entry is a line with no compiled code, and a non-null entry lists the tests that cover that
 * line. A compiled line counts as covered when any non-removed test covers it, restricted to the
 * filter when one is given. IsMatching compares two results field by field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model.CodeCoverage.Indexes.Line;
using nCrunch.Common;

namespace nCrunch.Client.Model
{
    [Serializable]
    public struct CodeMemberMetrics
    {
        public int CodeLines;
        public int CompiledLines;
        public int CoveredLines;
        public int UncoveredLines;

        /// <summary>
        /// This is a fraction from 0 to 1 rounded to four places, not a percentage. It is null when
        /// the member has no compiled lines.
        /// </summary>
        public decimal? CodeCoveragePercentage;

        public CodeMemberMetrics(ModelCodeMember codeMember, HashSet<TestName> testsTargetedByFilter, CodeCoverage.CoverageDatabase coverageDatabase)
        {
            var lineCoveragePoints = coverageDatabase.GetLineCoverageForCodeMember(codeMember);
            CodeLines = lineCoveragePoints.Length;

            var compiledLines = 0;
            var coveredLines = 0;

            for (var line = 0; line < lineCoveragePoints.Length; line++)
            {
                var lineCoveragePoint = lineCoveragePoints[line];
                if (lineCoveragePoint != null)
                {
                    compiledLines++;
                    // A null filter lets every non-removed test count, while an empty filter
                    // leaves every line uncovered.
                    if (testsTargetedByFilter != null) 
                    {
                        if (lineCoveragePoint.Any(t => !t.Test.IsRemoved && testsTargetedByFilter.Contains(t.Test.TestName)))
                            coveredLines++;    
                    }
                    else if (lineCoveragePoint.Any(t => !t.Test.IsRemoved))
                        coveredLines++;
                }
            }

            CompiledLines = compiledLines;
            CoveredLines = coveredLines;
            UncoveredLines = CompiledLines - CoveredLines;

            if (compiledLines == 0)
            {
                CodeCoveragePercentage = null;
                return;
            }
            
            // For example, 2 covered lines out of 3 compiled lines gives 0.6667.
            CodeCoveragePercentage = Math.Round((decimal)coveredLines / compiledLines, 4);
        }

        public bool IsMatching(CodeMemberMetrics other) => CodeLines == other.CodeLines
                                                           && CompiledLines == other.CompiledLines
                                                           && CoveredLines == other.CoveredLines
                                                           && UncoveredLines == other.UncoveredLines
                                                           && CodeCoveragePercentage == other.CodeCoveragePercentage;
    }
}

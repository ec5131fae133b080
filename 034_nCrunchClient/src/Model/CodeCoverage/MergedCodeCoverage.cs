/*
 * Combines the per-line coverage arrays of several code members from one file into one array
 * indexed by line, along with the union of their covering tests. The file path comes from the
 * first member, so an empty sequence makes First throw. With no members having coverage the result
 * is empty, with one its data is used directly, and with several the lines are merged.
 * CoveringTestNames is built lazily from the covering tests on first access and cached afterwards.
 */
using nCrunch.Common.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;

namespace nCrunch.Client.Model.CodeCoverage
{
    public class MergedCodeCoverage
    {
        private FilePath _path;
        private TestCoverageLine[] _codeCoverage;
        private HashSet<ModelTest> _coveringTests;
        private HashSet<TestName> _coveringTestNames;

        public MergedCodeCoverage(IEnumerable<ModelCodeMember> codeMembers)
        {
            _path = codeMembers.First().FilePath;

            var nonEmptyCodeMembers = codeMembers.Where(m => m.CodeCoverage.Length > 0).ToArray();

            if (nonEmptyCodeMembers.Length == 0)
            {
                _codeCoverage = new TestCoverageLine[0];
                _coveringTests = new HashSet<ModelTest>();
            }
            else if (nonEmptyCodeMembers.Length == 1)
            {
                var codeMember = nonEmptyCodeMembers.First();
                _codeCoverage = codeMember.CodeCoverage;
                _coveringTests = codeMember.CoveringTests;
            }
            else
            {
                MergeCodeCoverage(nonEmptyCodeMembers);
                // The union is taken over every member, including those with empty coverage
                // arrays.
                _coveringTests = new HashSet<ModelTest>(codeMembers.SelectMany(c => c.CoveringTests));
            }
        }

        private void MergeCodeCoverage(ModelCodeMember[] codeMembers)
        {
            // The merged array is as long as the longest member's coverage, so shorter members
            // only fill their leading lines.
            _codeCoverage = new TestCoverageLine[codeMembers.Max(c => c.CodeCoverage.Length)];

            foreach (var codeMember in codeMembers)
            {
                var length = Math.Min(codeMember.CodeCoverage.Length, _codeCoverage.Length);

                for (int i = 0; i < length; i++)
                {
                    // A null entry means the member has no coverage for that line, leaving any
                    // existing merged line untouched.
                    var coverageLine = codeMember.CodeCoverage[i];
                    if (coverageLine == null)
                        continue;

                    var existingCoverageLine = _codeCoverage[i];
                    if (existingCoverageLine == null)
                    {
                        // The first member covering an index gets a new TestCoverageLine built
                        // from its line's collections, and later members add to that new line.
                        _codeCoverage[i] = new TestCoverageLine(coverageLine.ClassMethodId, coverageLine.CoveringTests, coverageLine.ExceptionsCovered, coverageLine.EnteringTests);
                    }
                    else
                    {
                        // A test already on the merged line has its times summed, for example 40
                        // and 60 give 100. A test not yet present is added to the line.
                        foreach (var coveringTest in coverageLine.CoveringTests)
                        {
                            var matchingTest = coveringTest.Test;
                            var wasFound = false;

                            foreach (var existingTest in _codeCoverage[i].CoveringTests)
                            {
                                if (existingTest.Test == matchingTest)
                                {
                                    existingTest.ExecutionTime += coveringTest.ExecutionTime;
                                    wasFound = true;
                                    break;
                                }
                            }

                            if (!wasFound)
                                existingCoverageLine.AddCoveringTest(coveringTest, true);
                        }

                        // Exceptions and entering tests from later members are added to the merged
                        // line one at a time.
                        foreach (var exception in coverageLine.ExceptionsCovered)
                            existingCoverageLine.AddCoveringException(exception);

                        foreach (var enteringTest in coverageLine.EnteringTests)
                            existingCoverageLine.AddEnteringTest(enteringTest);
                    }
                }
            }
        }

        public TestCoverageLine[] CodeCoverage => _codeCoverage;

        public FilePath FilePath => _path;

        public HashSet<ModelTest> CoveringTests => _coveringTests;

        public HashSet<TestName> CoveringTestNames
        {
            // Built once on first access; later changes to the covering tests are not reflected.
            get { return _coveringTestNames ?? (_coveringTestNames = _coveringTests.Select(t => t.TestName).ToHashSet()); }
        }
    }
}

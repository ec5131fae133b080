/*
 * Removes the coverage that a set of tests recorded against a set of components. When asked, it
 * first deletes each test's own line and exception-line maps for those components, then strips the
 * tests by name from every coverage entry of each component's code members and hands the lists
 * back to the members.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.TestExecution;

namespace nCrunch.Client.Model
{
    public class CodeCoverageRemover
    {
        public void RemoveCodeCoverageForTests(IList<UIComponent> relevantComponents, IEnumerable<UITest> testsToRemove, bool removeCoverageFromTests)
        {
            // An empty test set returns here, so no member has its coverage reassigned.
            if (!testsToRemove.Any())
                return;

            if (removeCoverageFromTests)
            {
                foreach (var test in testsToRemove)
                {
                    foreach (var component in relevantComponents)
                    {
                        test.CoveredLinesOfCodeByComponentUniqueName.Remove(component.SnapshotComponent.UniqueName);
                        test.CoveredExceptionLinesByComponentUniqueName.Remove(component.SnapshotComponent.UniqueName);
                    }
                }
            }

            // Tests are matched by name, and duplicate names fold into one set entry.
            var testNames = testsToRemove.Select(e => e.TestName).ToHashSet();

            foreach (var member in relevantComponents.SelectMany(e => e.CodeMembers))
            {
                var coverageList = member.CodeCoverage;
                if (coverageList != null)
                {
                    for (var index = 0; index < coverageList.Length; index++)
                    {
                        var coverage = coverageList[index];
                        if ((coverage != null) && (coverage.TestsCovered != null))
                            coverage.RemoveWhere(testNames.Contains);
                    }
                }
                // This runs even when the list is null, passing the member's current version back
                // unchanged.
                member.AssignCodeCoverage(coverageList, member.CoverageMemberVersion);
            }
        }
    }
}

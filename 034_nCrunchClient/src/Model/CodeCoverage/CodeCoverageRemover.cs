/*
 * Strips the given tests from the coverage recorded against a set of components. When asked, it
 * first clears each test's own per-component covered-line and exception-line entries. It then
 * removes those tests by name from every coverage line of every code member in the components and
 * reassigns each member's array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.TestExecution;

namespace nCrunch.Client.Model.CodeCoverage
{
	public class CodeCoverageRemover
	{
		public void RemoveCodeCoverageForTests(IList<ModelComponent> relevantComponents, IEnumerable<ModelTest> testsToRemove, bool removeCoverageFromTests)
		{
			// No tests means nothing to remove, so the walk over code members is skipped.
			if (!testsToRemove.Any())
			{
				return;
			}
			if (removeCoverageFromTests)
			{
				foreach (ModelTest modelTest in testsToRemove)
				{
					foreach (ModelComponent modelComponent in relevantComponents)
					{
						modelTest.CoveredLinesOfCodeByComponentUniqueName.Remove(modelComponent.SnapshotComponent.UniqueName);
						modelTest.CoveredExceptionLinesByComponentUniqueName.Remove(modelComponent.SnapshotComponent.UniqueName);
					}
				}
			}
			// Tests are matched by their recent test name; a hash set keeps each per-line lookup
			// cheap.
			HashSet<TestName> testNamesToRemove = testsToRemove.Select((ModelTest x) => x.RecentTestName).ToHashSet();
			foreach (ModelCodeMember item in relevantComponents.SelectMany((ModelComponent x) => x.SnapshotComponent.CodeMembers))
			{
				TestCoverageLine[] array2 = item.CodeCoverage;
				if (array2 != null)
				{
					for (int j = 0; j < array2.Length; j++)
					{
						TestCoverageLine testCoverageLine = array2[j];
						if (testCoverageLine != null && testCoverageLine.CoveringTestsIncludingRemovedTests != null)
						{
							testCoverageLine.RemoveWhere(testNamesToRemove.Contains);
						}
					}
				}
				// Reassigns even when the array is null, passing the member's current coverage
				// version back unchanged.
				item.AssignCodeCoverage(array2, item.CoverageMemberVersion);
			}
		}
	}
}

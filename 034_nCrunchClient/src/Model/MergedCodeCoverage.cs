/*
 * Combines the line-by-line coverage of several UICodeMember objects from one file into a single
 * coverage array and a single set of covering tests. The constructor picks a path by how many
 * members carry coverage. With none, both results are empty. With one, that member's array and set
 * are used directly. With two or more, MergeCodeCoverage builds a new array, and the test set is a
 * union over all members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.TestExecution;

namespace nCrunch.Client.Model
{
	public class MergedCodeCoverage
	{
		#region Constructors

		public MergedCodeCoverage(IEnumerable<UICodeMember> codeMembers)
		{
			// codeMembers must not be empty, because First throws on an empty sequence.
			FilePath = codeMembers.First().FilePath;

			var merges = codeMembers.Where(c => c.CodeCoverage != null).ToArray();
			if (merges.Length == 0)
			{
				CodeCoverage = new TestCoverageResult[0];
				CoveringTests = new HashSet<TestName>();
				return;
			}
			if (merges.Length == 1)
			{
				var singleMerge = merges.First();
				CodeCoverage = singleMerge.CodeCoverage;
				CoveringTests = singleMerge.CoveringTests;
				return;
			}

			MergeCodeCoverage(merges);
			// Members without coverage still add their covering tests to the union.
			CoveringTests = new HashSet<TestName>(codeMembers.SelectMany(c => c.CoveringTests));
		}

		#endregion

		#region Implementation

		private void MergeCodeCoverage(UICodeMember[] merges)
		{
			// The merged array is as long as the longest input; with lengths 10 and 7, indexes 7
			// to 9 come only from the longer one.
			CodeCoverage = new TestCoverageResult[merges.Max(c => c.CodeCoverage.Length)];

			foreach (var codeMember in merges)
			{
				var coverageLength = Math.Min(codeMember.CodeCoverage.Length, CodeCoverage.Length);
				for (var i = 0; i < coverageLength; i++)
				{
					var coverageResult = codeMember.CodeCoverage[i];
					if (coverageResult == null)
						continue;

					var existingResult = CodeCoverage[i];
					if (existingResult == null)
					{
						// The first non-null result at an index is rebuilt as a new object, so the
						// later merges change this object and not the input's instance.
						CodeCoverage[i] = new TestCoverageResult(coverageResult.TestsCovered, coverageResult.ExceptionsCovered, coverageResult.EnteringTests);
						continue;
					}

					// Tests with the same TestName are combined by adding their times, so 5 and 3
					// become 8; other tests are added as new entries.
					foreach (var coveringTestId in coverageResult.TestsCovered)
					{
						var testName = coveringTestId.TestName;
						var foundRedundant = false;

						foreach (var existingCoveringTestId in CodeCoverage[i].TestsCovered)
						{
							if (existingCoveringTestId.TestName != testName)
								continue;

							existingCoveringTestId.ExecutionTime += coveringTestId.ExecutionTime;
							foundRedundant = true;
							break;
						}

						if (!foundRedundant)
							existingResult.AddCoveringTest(coveringTestId, true);
					}

					foreach (var exceptionsThrown in coverageResult.ExceptionsCovered)
						existingResult.AddCoveringException(exceptionsThrown);

					foreach (var entryTest in coverageResult.EnteringTests)
						existingResult.AddEnteringTest(entryTest);
				}
			}
		}

		#endregion

		#region Properties

		public TestCoverageResult[] CodeCoverage { get; private set; }

		public FilePath FilePath { get; private set; }

		public HashSet<TestName> CoveringTests { get; private set; }

		#endregion
	}
}

/*
 * Keeps per-line test coverage for one code member and keeps it aligned with the member's current
 * content version. Coverage is stored as an array indexed by line, along with the member version
 * it was recorded against. Every read through CodeCoverage first remaps the array to the current
 * version using the member's line tracker. Each method that changes coverage, remaps it or
 * replaces it clears the cached CoveringTests set, so the set is rebuilt on the next read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Core;
using nCrunch.Core.ProjectItems;
using nCrunch.TestExecution;

namespace nCrunch.Client.Model
{
	public class UICodeMember : IComparable
	{
		public CodeMember CodeMember { get; private set; }
		public UIComponent Component { get; private set; }

		public MemberId Id
		{
			get { return CodeMember.Id; }
		}

		public FilePath FilePath
		{
			get { return CodeMember.FilePath; }
		}

		/// <summary>
		/// Indexed by zero-based line within the member; entries may be null for lines without
		/// coverage data.
		/// </summary>
		TestCoverageResult[] _codeCoverage;
		/// <summary>
		/// The member version that the indices of _codeCoverage refer to.
		/// </summary>
		int _coverageMemberVersion;
		/// <summary>
		/// Lazily built union of covering and entering tests; null means it must be rebuilt.
		/// </summary>
		HashSet<TestName> _coveringTests;

		public int CoverageMemberVersion { get { return _coverageMemberVersion; } }
	
		public HashSet<TestName> CoveringTests
		{
			get
			{
				if (_coveringTests == null)
				{
					// Remap first, since remapping clears this cache and would otherwise discard
					// the set built here.
					EnsureCoverageResultsAreMappedToCodeMemberVersionNumber();
					_coveringTests = new HashSet<TestName>();

					if (CodeCoverage != null)
					{
						foreach (var lineResult in CodeCoverage)
						{
							if (lineResult != null)
							{
								if (lineResult.TestsCovered != null)
									lineResult.TestsCovered.Do(ct => _coveringTests.Add(ct.TestId));

								if (lineResult.EnteringTests != null)
									lineResult.EnteringTests.Do(et => _coveringTests.Add(et));
							}
						}

						// Adds TestsCovered again; the HashSet ignores the duplicates.
						CodeCoverage
							.Where(c => c != null)
							.Where(c => c.TestsCovered != null)
							.SelectMany(c => c.TestsCovered)
							.Do(covered => _coveringTests.Add(covered.TestId));
					}
				}

				return _coveringTests;
			}
		}

		public TestCoverageResult[] CodeCoverage
		{
			get
			{
				EnsureCoverageResultsAreMappedToCodeMemberVersionNumber();

				return _codeCoverage;
			}
		}

		public void EnsureCoverageResultsAreMappedToCodeMemberVersionNumber()
		{
			if (_codeCoverage == null)
				return;

			// Coverage is already at or beyond the member's version, so there is nothing to remap.
			if (_coverageMemberVersion >= CodeMember.Version)
				return;

			var tracker = CodeMember.LineTracker;

			// If the tracker cannot map from the old version, coverage stays keyed to that version
			// and is returned unchanged.
			if (!tracker.CanMapFromVersion(_coverageMemberVersion))
				return;

			var newCoverage = new TestCoverageResult[CodeMember.NumberOfLinesInContent];

			for (var o = 0; o < _codeCoverage.Length; o++)
			{
				var newLine = tracker.UpdateLineToSpecificVersion(_coverageMemberVersion, CodeMember.Version, o);
				if (newLine >= newCoverage.Length)
					continue;

				if (newLine < 0)
					continue;

				newCoverage[newLine] = _codeCoverage[o];
			}

			_codeCoverage = newCoverage;
			_coverageMemberVersion = CodeMember.Version;
			_coveringTests = null;
		}

		public void TryAddEnteringTestToCodeCoverage(TestName testName, int lineIndex)
		{
			// Reading CodeCoverage remaps first, so lineIndex is taken against the current member
			// version.
			if (CodeCoverage == null || lineIndex < 0 || lineIndex >= CodeCoverage.Length)
				return;

			var result = CodeCoverage[lineIndex];
			if (result == null)
				return;

			result.AddEnteringTest(testName);
			_coveringTests = null;
		}

		public void TryAddTestToCodeCoverage(TestName testName, CoveredLine coveredLine, bool addFast)
		{
			if (CodeCoverage == null || coveredLine.LineIndex < 0 || coveredLine.LineIndex >= CodeCoverage.Length)
				return;

			var result = CodeCoverage[coveredLine.LineIndex];
			if (result == null)
				return;

			// Records the test together with the execution time for this line.
			var coveringTestInstance = new CoveringTestId(testName, coveredLine.ExecutionTime);

			result.AddCoveringTest(coveringTestInstance, addFast);
			_coveringTests = null;
		}

		public void TryAddExceptionToCodeCoverage(TestName testName, int lineIndex, ExceptionStackEntry stackEntry)
		{
			if (CodeCoverage == null || lineIndex < 0 || lineIndex >= CodeCoverage.Length)
				return;

			var result = CodeCoverage[lineIndex];
			if (result == null)
				return;

			result.AddCoveringException(stackEntry);

			_coveringTests = null;
		}

		public void RemoveTestFromTestCoverage(TestName testName, int lineIndex)
		{
			if (CodeCoverage == null || lineIndex < 0 || lineIndex >= CodeCoverage.Length)
				return;

			var result = CodeCoverage[lineIndex];
			if (result == null)
				return;

			CodeCoverage[lineIndex].RemoveFromCoveringTestsWhere(t => t == testName);
			_coveringTests = null;
		}

		public void RemoveEnteringTestFromCoverage(TestName testName, int lineIndex)
		{
			if (CodeCoverage == null || lineIndex < 0 || lineIndex >= CodeCoverage.Length)
				return;

			var result = CodeCoverage[lineIndex];
			if (result == null)
				return;

			CodeCoverage[lineIndex].RemoveEnteringTest(testName);
			_coveringTests = null;
		}

		public void RemoveTestFromExceptionCoverage(TestName testName, int lineIndex)
		{
			if (CodeCoverage == null || lineIndex < 0 || lineIndex >= CodeCoverage.Length)
				return;

			var result = CodeCoverage[lineIndex];
			if (result == null)
				return;

			CodeCoverage[lineIndex].RemoveFromCoveringExceptionsWhere(name => name == testName);
			_coveringTests = null;
		}

		/// <summary>
		/// Replaces coverage without remapping; the next read remaps from coverageVersion if the
		/// member has moved on.
		/// </summary>
		public void AssignCodeCoverage(TestCoverageResult[] coverage, int coverageVersion)
		{
			_coverageMemberVersion = coverageVersion;
			_codeCoverage = coverage;
			_coveringTests = null;
		}

		public int CompareTo(object obj)
		{
			if (obj == this)
				return 0;
			
			var other = obj as UICodeMember;
			// Non-UICodeMember objects sort before this one; members are ordered by Id.
			return other == null ? 1 : Id.CompareTo(other.Id);
		}

		public override string ToString()
		{
			return "CodeMember: " + Id;
		}
	}
}

/*
 * Records, for one source line, the tests that cover it, the exception stack entries that pass
 * through it and the tests that enter it. Each set is kept in a DistinctLinkedList. Removed tests
 * stay in the lists: CoveringTests and EnteringTests filter them out, while the
 * IncludingRemovedTests properties expose the full lists with counts. Removal methods take
 * predicates over tests or test names.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.TestExecution;

#endregion

namespace nCrunch.Client.Model.CodeCoverage
{
	public class TestCoverageLine
	{
		private readonly DistinctLinkedList<CoveringTest> coveringTests;
		private readonly DistinctLinkedList<ModelExceptionStackEntry> exceptionsCovered;
		private readonly DistinctLinkedList<ModelTest> enteringTests;
		private ulong classMethodId;

		public TestCoverageLine(ulong classMethodId, IEnumerable<CoveringTest> tests = null, IEnumerable<ModelExceptionStackEntry> exceptions = null, IEnumerable<ModelTest> enteringTests = null)
		{
			coveringTests = new DistinctLinkedList<CoveringTest>(tests);
			exceptionsCovered = new DistinctLinkedList<ModelExceptionStackEntry>(exceptions);
			this.enteringTests = new DistinctLinkedList<ModelTest>(enteringTests);

			ClassMethodId = classMethodId;
		}

		public IEnumerable<CoveringTest> CoveringTests => coveringTests?.Where(t => !t.RemovedTest);
		public ICountedEnumerable<CoveringTest> CoveringTestsIncludingRemovedTests => coveringTests;

		public ulong ClassMethodId
		{
			get { return classMethodId; }
			set { classMethodId = value; }
		}

		/// <summary>
		/// Unlike the covering and entering views, this one is not filtered for removed tests, so
		/// it yields the same list as ExceptionsCoveredIncludingRemovedTests.
		/// </summary>
		public IEnumerable<ModelExceptionStackEntry> ExceptionsCovered => exceptionsCovered;
		public ICountedEnumerable<ModelExceptionStackEntry> ExceptionsCoveredIncludingRemovedTests => exceptionsCovered;

		public IEnumerable<ModelTest> EnteringTests => enteringTests?.Where(t => !t.RemovedTest);
		public ICountedEnumerable<ModelTest> EnteringTestsIncludingRemovedTests => enteringTests;

		/// <summary>
		/// addFast decides whether the list's AddFast or its AddOrReplace receives the test.
		/// </summary>
		public void AddCoveringTest(CoveringTest test, bool addFast)
		{
			if (addFast)
				coveringTests.AddFast(test);
			else
				coveringTests.AddOrReplace(test);
		}

		public void AddEnteringTest(ModelTest enteringTest)
		{
			enteringTests.AddOrReplace(enteringTest);
		}

		public void RemoveEnteringTest(ModelTest enteringTest)
		{
			// Matches on Id rather than on the instance, so a different ModelTest object with the
			// same Id removes the stored entry.
			enteringTests.RemoveWhere(item => item.Id.Equals(enteringTest.Id));
		}

		public void AddCoveringException(ModelExceptionStackEntry entry)
		{
			exceptionsCovered.AddOrReplace(entry);
		}

		public void RemoveFromCoveringTestsWhere(Func<ModelTest, bool> func)
		{
			coveringTests.RemoveWhere(i => func(i.Test));
		}

		public void RemoveFromCoveringExceptionsWhere(Func<TestName, bool> func)
		{
			exceptionsCovered.RemoveWhere(i => func(i.TestName));
		}

		/// <summary>
		/// One name predicate prunes both covering tests and covering exceptions, while entering
		/// tests are left untouched.
		/// </summary>
		public void RemoveWhere(Func<TestName, bool> func)
		{
			coveringTests.RemoveWhere(i => func(i.Test.Name));
			exceptionsCovered.RemoveWhere(i => func(i.TestName));
		}
	}
}

/*
 * Collects, for one piece of code, three things, each in its own DistinctLinkedList: the tests
 * that cover it, the exception stack entries recorded against it, and the tests named as entering
 * it. Callers add entries one at a time and prune them with predicates. All three collections are
 * exposed only as counted enumerables.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.TestExecution;

namespace nCrunch.Client.Model.CodeCoverage
{
    public class TestCoverageResult
    {
        private readonly DistinctLinkedList<ExceptionStackEntry> _coveringExceptions;
        private readonly DistinctLinkedList<CoveringTest> _coveringTests;
        private readonly DistinctLinkedList<TestName> _enteringTests;

        public TestCoverageResult(IEnumerable<CoveringTest> tests = null, IEnumerable<ExceptionStackEntry> exceptions = null, IEnumerable<TestName> enteringTests = null)
        {
            _coveringTests = new DistinctLinkedList<CoveringTest>(tests);
            _coveringExceptions = new DistinctLinkedList<ExceptionStackEntry>(exceptions);
            _enteringTests = new DistinctLinkedList<TestName>(enteringTests);
        }

        public ICountedEnumerable<CoveringTest> TestsCovered => _coveringTests;
        public ICountedEnumerable<ExceptionStackEntry> ExceptionsCovered => _coveringExceptions;

        public ICountedEnumerable<TestName> EnteringTests => _enteringTests;

        /// <summary>
        /// addFast selects the list's AddFast path instead of AddOrReplace, so the caller decides
        /// on each call which of the two the list uses.
        /// </summary>
        public void AddCoveringTest(CoveringTest test, bool addFast)
        {
            if (addFast)
                _coveringTests.AddFast(test);
            else
                _coveringTests.AddOrReplace(test);
        }

        public void AddEnteringTest(TestName enteringTest)
        {
            _enteringTests.AddOrReplace(enteringTest);
        }

        public void RemoveEnteringTest(TestName enteringTest)
        {
            _enteringTests.RemoveWhere(t => t == enteringTest);
        }

        public void AddCoveringException(ExceptionStackEntry entry)
        {
            _coveringExceptions.AddOrReplace(entry);
        }

        /// <summary>
        /// Matches on the covering test's ModelTest rather than on its name.
        /// </summary>
        public void RemoveFromCoveringTestsWhere(Func<ModelTest, bool> func)
        {
            _coveringTests.RemoveWhere(t => func(t.Test));
        }

        public void RemoveFromCoveringExceptionsWhere(Func<TestName, bool> func)
        {
            _coveringExceptions.RemoveWhere(t => func(t.TestName));
        }

        /// <summary>
        /// Prunes by test name from covering tests and exceptions together. Entering tests are left
        /// untouched; RemoveEnteringTest is the only member here that drops one.
        /// </summary>
        public void RemoveWhere(Func<TestName, bool> func)
        {
            _coveringTests.RemoveWhere(t => func(t.Test.TestName));
            _coveringExceptions.RemoveWhere(t => func(t.TestName));
        }
    }
}

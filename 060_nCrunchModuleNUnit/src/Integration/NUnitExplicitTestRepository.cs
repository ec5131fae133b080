/*
 * Decides which NUnit tests and setup fixtures an explicit run may execute, using the NUnit IDs
 * stored in each pending test's metadata during discovery. It also maps NUnit IDs back to nCrunch
 * test names, and NUnit fixture names back to nCrunch fixture names. All lookups are built once in
 * the constructor and are read-only afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.TestExecution;

namespace nCrunch.Module.NUnit.Integration
{
    public class NUnitExplicitTestRepository : NUnitTestRepositoryBase, INUnitTestRepository
    {
        private readonly NUnitTestNameSegmenter _segmenter;
        private readonly Dictionary<string, TestName> _testIdsByNunitIds;
        private readonly Dictionary<string, TestName> _fixtureIdsByNUnitFixtureNames;
        private readonly HashSet<string> _testsAllowedToRun;

        public NUnitExplicitTestRepository(IList<PendingTest> testsToRun)
            : base(testsToRun)
        {
           _segmenter = new NUnitTestNameSegmenter();

            // ToDictionary throws if two pending tests carry the same NUnitId.
            _testIdsByNunitIds = testsToRun.ToDictionary(t => t.FrameworkMetadata["NUnitId"], t => t.TestName);

            _fixtureIdsByNUnitFixtureNames = new Dictionary<string, TestName>();
            foreach (var fixtureName in testsToRun.Select(t => t.TestName.TestFixtureName).Distinct())
            {
                _fixtureIdsByNUnitFixtureNames[fixtureName.FixtureNameWithParameters] = fixtureName;
            }

            // The allowed set holds every test's NUnit ID and all ancestor IDs from its
            // NUnitIdChain. This means the suites enclosing a selected test also pass
            // ContainsTest. The empty string is added so that a lookup for an empty ID or
            // namespace succeeds.
            _testsAllowedToRun = new HashSet<string>(_testIdsByNunitIds.Keys);
            _testsAllowedToRun.Add(string.Empty);
            foreach (var test in testsToRun)
                foreach (var testId in test.FrameworkMetadata["NUnitIdChain"].Split(','))
                    _testsAllowedToRun.Add(testId);
        }

        /// <summary>
        /// Only the NUnit ID is used for the lookup, and the name argument is ignored.
        /// </summary>
        public TestName GetTestIdFromNUnitName(string nUnitTestName, string nUnitTestId)
        {
            return _testIdsByNunitIds.TryGet(nUnitTestId);
        }

        public TestName GetFixtureIdFromNUnitName(string nUnitFixtureName)
        {
            return _fixtureIdsByNUnitFixtureNames.TryGet(nUnitFixtureName);
        }

        /// <summary>
        /// A test is allowed when its ID is in the set, when its full name with generics stripped
        /// is in the set, or when its name carries a runtime generic type specifier.
        /// </summary>
        public bool ContainsTest(global::NUnit.Core.TestName nUnitTestName)
        {
            return _testsAllowedToRun.Contains(nUnitTestName.TestID.ToString()) ||
                   _testsAllowedToRun.Contains(_segmenter.StripGenerics(nUnitTestName.FullName)) ||
                   testContainsRuntimeGenericTypeSpecifier(nUnitTestName.FullName);
        }

        public bool ContainsSetUpFixture(global::NUnit.Core.TestName setUpFixtureName)
        {
            return _testsAllowedToRun.Contains(getNamespaceFromSetUpFixtureName(setUpFixtureName));
        }

        /// <summary>
        /// The check looks only at the text before the first "(". For example,
        /// "Ns.Fixture`1[[System.Int32]].Foo(1)" contains "[[" there, so that test is always
        /// allowed.
        /// </summary>
        private bool testContainsRuntimeGenericTypeSpecifier(string fullName)
        {
            return
                fullName.Contains('.') &&
                fullName.GetAllTextBeforeSubstring("(").Contains("[[");
        }
    }
}

/*
 * Base for NUnit test repositories: stores each pending test's NUnit description by test identity
 * and derives a setup fixture's namespace from its name.
 */
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.TestExecution;

namespace nCrunch.Module.NUnit.Integration
{
    public abstract class NUnitTestRepositoryBase
    {
        private readonly Dictionary<TestName, string> _descriptionsByTestId = new Dictionary<TestName, string>();

        protected NUnitTestRepositoryBase(IEnumerable<PendingTest> testsToRun)
        {
            foreach (PendingTest test in testsToRun)
            {
                // A duplicate test name keeps the description of the last such test.
                _descriptionsByTestId[test.TestName] = test.FrameworkMetadata.TryGet(NUnitMetadataKeys.Description);
            }
        }

        public string GetTestDescription(TestName testName)
        {
            return _descriptionsByTestId.TryGet(testName);
        }

        protected string getNamespaceFromSetUpFixtureName(global::NUnit.Core.TestName setUpFixtureName)
        {
            // A name with no dot yields an empty namespace; "A.B.Setup" yields "A.B".
            if (!setUpFixtureName.FullName.Contains(".")) return string.Empty;

            return setUpFixtureName.FullName.Substring(0, setUpFixtureName.FullName.LastIndexOf('.'));
        }
    }
}

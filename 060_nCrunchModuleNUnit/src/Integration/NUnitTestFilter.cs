/*
 * Decides which NUnit tests and suites run by asking the repository: the root suite and assembly
 * node always pass, as do names the repository contains and set up fixtures whose namespace holds
 * a selected test. Pass and Match apply the same check, and IsEmpty is always false.
 */
using nCrunch.Common;
using NUnit.Core;

namespace nCrunch.Module.NUnit.Integration
{
    public class NUnitTestFilter : ITestFilter
    {
        private readonly INUnitTestRepository _repository;

        public NUnitTestFilter(INUnitTestRepository repository)
        {
            _repository = repository;
        }

        public bool Pass(ITest test)
        {
            return filterTest(test);
        }

        private bool filterTest(ITest test)
        {
            // Cheap name comparisons come first, and the repository is asked only when those fail.
            return IsSuiteOrAssembly(test) ||
                   _repository.ContainsTest(test.TestName) ||
                   IsSetUpFixtureContainingTests(test);
        }

        public bool Match(ITest test)
        {
            return filterTest(test);
        }

        public bool IsEmpty
        {
            get { return false; }
        }

        public string SuiteName { get; set; }
        public string AssemblyName { get; set; }

        private bool IsSetUpFixtureContainingTests(ITest test)
        {
            return test is SetUpFixture &&  _repository.ContainsSetUpFixture(test.TestName);
        }

        private bool IsSuiteOrAssembly(ITest test)
        {
            // The suite name must match exactly, while the assembly name, set to an absolute path
            // by RunTests, is compared case-insensitively.
            return
                test.TestName.FullName == SuiteName ||
                test.TestName.FullName.CompareCaseInsensitive(AssemblyName);
        }
    }
}

using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Reflection;
using nCrunch.TestExecution.Reflection.Clr;
using NUnit.Core;
using TestName = nCrunch.Common.TestName;

namespace nCrunch.Module.NUnit.Integration
{
    public partial class NUnitDynamicTestFinder
    {
        /// <summary>
        /// Walks the tree NUnit built when the runner loaded the assembly. Tests that share a name cannot be told
        /// apart, so only the first of them is reported and the others are named in a warning.
        /// </summary>
        public void FindFrameworkTestsUsingRuntimeInvoke(ClrAssembly assembly, SimpleTestRunner runner, List<FrameworkTest> frameworkTests, TestName.Factory testNameFactory,
            List<WarningWithHintText> warningsWithHintText, List<WarningId> removedWarnings)
        {
            _wrappedAssembly = assembly;
            _testAssembly = new DiscoveredTestAssembly(assembly);
            _testNameFactory = testNameFactory;

            findTestCasesInNUnitOutput(runner.Test, false);

            var testsWithDuplicateNames = new List<TestName>();
            foreach (var testsByName in _discoveredTestsByName)
            {
                frameworkTests.Add(testsByName.Value.First().FrameworkTest);
                if (testsByName.Value.Count > 1)
                    testsWithDuplicateNames.Add(testsByName.Key);
            }

            if (testsWithDuplicateNames.Count > 0)
                warningsWithHintText.Add(new WarningWithHintText(Warnings.NUnitTestsWithSameName.Id, testsWithDuplicateNames.JoinAsStrings("\r\n")));
            else
                removedWarnings.Add(Warnings.NUnitTestsWithSameName.Id);
        }
    }
}

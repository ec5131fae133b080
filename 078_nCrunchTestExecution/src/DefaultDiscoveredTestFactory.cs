/*
 * Turns framework-reported tests into discovered tests keyed by test name, and adds a fixture
 * entry for the fixtures seen along the way. Tests are grouped by framework name. Within a group
 * they are sorted by test name, and each one is split into variants by the distributed
 * capabilities and duplicated dimensions its applicable member reports. That member then injects
 * its metadata into each variant, producing the DiscoveredTest that is stored. All groups write
 * into one dictionary, so an entry written later under the same name replaces an earlier one.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.TestExecution.Reflection;

namespace nCrunch.TestExecution
{
    public class DefaultDiscoveredTestFactory : IDiscoveredTestFactory
    {
        public IEnumerable<DiscoveredTest> CreateDiscoveredTests(ReflectedAssembly assembly, IEnumerable<FrameworkTest> tests, ComponentUniqueName testComponentUniqueName)
        {
            // Keyed by name, so two tests or fixtures that end up with the same name keep only the
            // last DiscoveredTest written for it.
            var result = new Dictionary<TestName, DiscoveredTest>();

            foreach (var frameworkTestGroup in tests.GroupBy(x => x.TestFrameworkName))
                createTestsForFramework(result, frameworkTestGroup, testComponentUniqueName);

            // The values come back in the dictionary's own enumeration order, not in the sorted
            // order used while building.
            return result.Values;
        }

        public void createTestsForFramework(Dictionary<TestName, DiscoveredTest> discoveredTests, IEnumerable<FrameworkTest> tests, ComponentUniqueName testComponentUniqueName)
        {
            // Holds the fixture entry created most recently in this group. A new fixture entry is
            // made whenever a split test's fixture name differs from this one's name, so a fixture
            // whose tests are adjacent in the sorted order gets one entry.
            DiscoveredTest lastFixtureTest = null;

            foreach (var test in tests.OrderBy(t => t.TestName))
            {
                var splitFrameworkTests = splitTestUsingDimensions(test, testComponentUniqueName,
                    test.ApplicableMember.GetDistributedCapabilities(), test.ApplicableMember.GetDuplicatedDimensions());

                foreach (var splitTest in splitFrameworkTests)
                {
                    var parsedTest = test.ApplicableMember.InjectNCrunchMetadataIntoFrameworkTest(splitTest);

                    discoveredTests[parsedTest.TestName] = parsedTest;

                    var fixtureName = splitTest.SplitTestName.TestFixtureName;

                    if ((lastFixtureTest == null) || (lastFixtureTest.TestName != fixtureName))
                    {
                        // The fixture entry derives its discovery data from the first split test
                        // seen for it and reuses that test's transient identifier.
                        lastFixtureTest = new DiscoveredTest(fixtureName, TestDiscoveryData.CreateForFixtureTest(parsedTest.DiscoveryData), parsedTest.TransientIdentifier);
                        discoveredTests[lastFixtureTest.TestName] = lastFixtureTest;
                    }
                }
            }
        }

        /// <summary>
        /// With no capabilities and no dimensions the test is kept once under its own name, with
        /// both values null. With both kinds present, the result is the cross product; for example,
        /// 2 capabilities and 3 dimensions give 6 split tests. An empty-string capability or
        /// dimension still goes into the generated name but is stored as null on the split test.
        /// </summary>
        private IList<SplitFrameworkTest> splitTestUsingDimensions(FrameworkTest test, ComponentUniqueName testComponentUniqueName, string[] distributedCapabilities, string[] duplicatedDimensions)
        {
            if (distributedCapabilities.Length == 0 && duplicatedDimensions.Length == 0)
                return new []{ new SplitFrameworkTest(test.TestName, test, null, null) };

            var splitFrameworkTests = new List<SplitFrameworkTest>();

            if (distributedCapabilities.Length > 0 && duplicatedDimensions.Length > 0)
            {
                foreach (var distributedCapability in distributedCapabilities)
                {
                    foreach (var duplicatedDimension in duplicatedDimensions)
                    {
                        splitFrameworkTests.Add(new SplitFrameworkTest(generateSplitTestName(test.TestName,
                            testComponentUniqueName, distributedCapability, duplicatedDimension),
                            test, distributedCapability == string.Empty ? null : distributedCapability, duplicatedDimension == string.Empty ? null : duplicatedDimension));
                    }
                }
            }
            else if (distributedCapabilities.Length > 0)
            {
                foreach (var distributedCapability in distributedCapabilities)
                {
                    splitFrameworkTests.Add(new SplitFrameworkTest(
                        generateSplitTestName(test.TestName, testComponentUniqueName, distributedCapability, null),
                        test, distributedCapability == string.Empty ? null : distributedCapability, null));
                }
            }
            else if (duplicatedDimensions.Length > 0)
            {
                foreach (var duplicatedDimension in duplicatedDimensions)
                {
                    splitFrameworkTests.Add(new SplitFrameworkTest(
                       generateSplitTestName(test.TestName, testComponentUniqueName, null, duplicatedDimension),
                       test, null, duplicatedDimension == string.Empty ? null : duplicatedDimension));
                }
            }

            return splitFrameworkTests;
        }

        /// <summary>
        /// Builds a new name through the factory for the test's component, keeping the fixture and
        /// test names with their parameters and adding the capability and dimension, either of
        /// which may be null.
        /// </summary>
        private TestName generateSplitTestName(TestName testName, ComponentUniqueName testComponentUniqueName,string distributedCapability, string duplicatedDimension)
        {
            return new TestName.Factory(testComponentUniqueName).CreateTestName(
                    testName.FixtureNameWithParameters, testName.TestNameWithParameters, distributedCapability, duplicatedDimension);
        }
    }
}

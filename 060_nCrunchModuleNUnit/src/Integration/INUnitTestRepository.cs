/*
 * Contract for resolving NUnit test and fixture names to test identities, fetching test
 * descriptions, and checking whether NUnit tests or setup fixtures are present.
 */
using nCrunch.Common;

namespace nCrunch.Module.NUnit.Integration
{
    public interface INUnitTestRepository
    {
        TestName GetTestIdFromNUnitName(string nUnitTestName, string nUnitTestId);
        TestName GetFixtureIdFromNUnitName(string nUnitFixtureName);
        string GetTestDescription(TestName testName);
        bool ContainsTest(global::NUnit.Core.TestName nUnitTestName);
        bool ContainsSetUpFixture(global::NUnit.Core.TestName setUpFixtureName);
    }
}

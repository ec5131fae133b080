/*
 * Declares a single method for storing an xUnit test case alongside its TestName.
 */
using nCrunch.Common;
using Xunit.Abstractions;

namespace nCrunch.Module.XUnit2.Integration
{
    public interface IXUnitDiscoveredTestContainer
    {
        void StoreDiscoveredTest( ITestCase testCase, TestName testName );
    }
}

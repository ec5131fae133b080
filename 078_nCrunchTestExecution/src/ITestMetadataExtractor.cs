/*
 * Declares operations that turn a split framework test into a discovered test, and return
 * distributed capability strings for a test member within its fixture type.
 */
using nCrunch.TestExecution.Reflection;

namespace nCrunch.TestExecution
{
    public interface ITestMetadataExtractor
    {
        DiscoveredTest InjectNCrunchMetadataIntoFrameworkTest(SplitFrameworkTest splitTest);
        string[] GetDistributedCapabilities(ReflectedMember testMember, ReflectedType fixtureType);
        void SetAssembly(ReflectedAssembly assembly);
    }
}

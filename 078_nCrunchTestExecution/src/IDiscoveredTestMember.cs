/*
 * Declares how a test member reports its capabilities and dimensions and turns a split framework
 * test into a discovered test.
 */
namespace nCrunch.TestExecution
{
    public interface IDiscoveredTestMember
    {
        string[] GetDistributedCapabilities();
        string[] GetDuplicatedDimensions();
        DiscoveredTest InjectNCrunchMetadataIntoFrameworkTest(SplitFrameworkTest splitTest);
    }
}

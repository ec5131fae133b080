/*
 * Contract for a test member that supplies capability and dimension lists and turns a split
 * framework test into a discovered test.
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

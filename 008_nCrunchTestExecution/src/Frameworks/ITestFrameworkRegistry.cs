/*
 * Contract for a registry that produces framework description data without taking arguments.
 */
namespace nCrunch.TestExecution.Frameworks
{
    public interface ITestFrameworkRegistry
    {
        FrameworkDescriptionData GetDescriptionForEachFramework();
    }
}

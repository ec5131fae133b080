/*
 * Provides framework description data without taking extension references as input.
 */
using nCrunch.TestExecution.Frameworks;

namespace nCrunch.Core.TestManagement
{
    public interface ITestFrameworkRegistry
    {
        FrameworkDescriptionData GetDescriptionForEachFramework();
    }
}

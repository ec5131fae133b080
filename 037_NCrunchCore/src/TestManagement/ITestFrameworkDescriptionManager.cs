/*
 * Looks up test framework descriptions by name, and selects frameworks for a component from its
 * referenced assembly paths. It can also ensure that descriptions are loaded.
 */
using nCrunch.Common.IO;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Frameworks;

namespace nCrunch.Core.TestManagement
{
    public interface ITestFrameworkDescriptionManager
    {
        TestFrameworkDescription GetDescriptionForFramework(string frameworkName);
        TestFrameworkSelection SelectTestFrameworksBasedOnReferencedAssemblies(FilePath[] referencedAssemblyFilePaths, SnapshotComponent component);
        void EnsureDescriptionsAreLoaded();
    }
}

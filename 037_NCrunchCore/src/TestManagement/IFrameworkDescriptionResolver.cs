/*
 * Produces framework description data from an array of test framework extension references.
 */
using nCrunch.Common.ModuleManagement;
using nCrunch.TestExecution.Frameworks;

namespace nCrunch.Core.TestManagement
{
    public interface IFrameworkDescriptionResolver
    {
        FrameworkDescriptionData GetDescriptionForEachFramework(ModuleExtensionReference[] testFrameworkExtensionReferences);
    }
}

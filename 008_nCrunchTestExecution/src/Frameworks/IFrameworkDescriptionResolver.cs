/*
 * Contract that turns test framework extension references into combined description data.
 */
using nCrunch.Common.ModuleManagement;

namespace nCrunch.TestExecution.Frameworks
{
    public interface IFrameworkDescriptionResolver
    {
        FrameworkDescriptionData GetDescriptionForEachFramework(ModuleExtensionReference[] testFrameworkExtensionReferences);
    }
}

/*
 * Builds a TestFrameworkRegistry from the given extension references and returns its description
 * data; the method is virtual so a proxy subclass can forward the call.
 */
namespace nCrunch.Core.TestManagement
{
    using nCrunch.Common.ModuleManagement;
    using nCrunch.Compiler;
    using nCrunch.TestExecution.Frameworks;

    public class FrameworkDescriptionResolver : IFrameworkDescriptionResolver
    {
        public virtual FrameworkDescriptionData GetDescriptionForEachFramework(ModuleExtensionReference[] testFrameworkExtensionReferences)
        {
            var registry = new TestFrameworkRegistry(testFrameworkExtensionReferences);
            return registry.GetDescriptionForEachFramework();
        }
    }
}

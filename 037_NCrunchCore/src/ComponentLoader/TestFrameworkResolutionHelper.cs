/*
 * Works out which test frameworks a component uses from its assembly references, logging the
 * component name before resolution and the selection after it.
 */
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Logging;
using nCrunch.Core.TestManagement;
using nCrunch.TestExecution.Frameworks;

namespace nCrunch.Core.ComponentLoader
{
    public static class TestFrameworkResolutionHelper
    {
        public static TestFrameworkSelection GetTestFrameworksSelectedByComponent(SnapshotComponent component)
        {
            Logger.LogLine("Resolving test frameworks used by component: " + component.DteName);

            // Only direct references that are not related and not flagged as ignored test
            // framework references are passed on, as their file paths.
            var baseAssemblyReferences = component.AssemblyReferences
                .Where(r => !r.File.IsIndirectReference && !r.IsRelated && !r.File.IsIgnoredTestFrameworkReference)
                .Select(r => r.File.Path)
                .ToArray();

            var selection = ServiceLocator.Get<ITestFrameworkDescriptionManager>().SelectTestFrameworksBasedOnReferencedAssemblies(baseAssemblyReferences, component);
            
            selection.WriteToLogger();

            return selection;
        }
    }
}

using System.Linq;
using nCrunch.Common.IO;
using nCrunch.Compiler;
using nCrunch.TestExecution;

namespace nCrunch.Module.Gallio.Integration
{
    /// <summary>
    /// Gallio's test frameworks are its plug-ins: a project referencing a plug-in assembly is tested through Gallio,
    /// and the plug-in assemblies, bound to where Gallio found them, take priority over the project's own copies.
    /// </summary>
    public class GallioTestFramework : TestFramework
    {
        public override TestFrameworkDescription GetDescription()
        {
            var customConfig = new GallioFrameworkRuntimeEnvironment().GetCustomConfig();

            return new TestFrameworkDescription
            {
                FrameworkName = "Gallio",
                CustomConfig = customConfig,
                PriorityFrameworkAssemblyFilePaths = customConfig.TestFrameworkAssemblyFilePaths,
                FrameworkAssemblyNames = customConfig.TestFrameworkAssemblyFilePaths.Select(x => new TestFrameworkAssemblyName(x.FilePath.GetExtensionlessFileName())).ToArray(),
                RuntimeEnvironments = new[] { TestFrameworkRuntimeEnvironmentReference.CreateForDotNetClassic<GallioFrameworkRuntimeEnvironment>() },
                Discoverers = new[] { TestFrameworkDiscovererReference.CreateForDotNetClassic<GallioFrameworkRuntimeEnvironment>(TestDiscoveryMode.Dynamic) }
            };
        }
    }
}

/*
 * Wraps a reflected xUnit v3 project-assembly object. Its constructor is chosen from the runtime
 * types of the project instance, the file-name string and the metadata instance.
 */
using static nCrunch.Module.XUnit3.ReflectionWrapper.Xunit3Assemblies;

namespace nCrunch.Module.XUnit3.ReflectionWrapper
{
    public class XunitProjectAssembly
    {
        public XunitProjectAssembly(XunitProject xunitProject, string assemblyFileName, AssemblyMetadata assemblyMetadata)
        {
            Instance = Xunit3Reflector.InvokeConstructor(RunnerCommon, "Xunit.Runner.Common.XunitProjectAssembly", null, xunitProject.Instance, assemblyFileName, assemblyMetadata.Instance);
        }

        public object Instance { get; }

        public override string ToString()
        {
            return Instance.ToString();
        }
    }
}

/*
 * Builds an xunit runner-common project assembly from a wrapped project, a file name and wrapped
 * metadata. The constructor is matched by the arguments' runtime types, so none may be null.
 */
namespace nCrunch.Module.XUnit3.ReflectionWrapper
{
    public class XunitProjectAssembly
    {
        public object Instance { get; }

        public XunitProjectAssembly(XunitProject xunitProject, string assemblyFileName, AssemblyMetadata assemblyMetadata)
        {
            Instance = Xunit3Reflector.InvokeConstructor(Xunit3Assemblies.RunnerCommon, "Xunit.Runner.Common.XunitProjectAssembly", null, xunitProject.Instance, assemblyFileName, assemblyMetadata.Instance);
        }

        public override string ToString() => Instance.ToString();
    }
}

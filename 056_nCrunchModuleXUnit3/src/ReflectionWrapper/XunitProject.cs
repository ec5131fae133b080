/*
 * Creates an xunit runner-common project object through its parameterless constructor, since null
 * hints plus no arguments give an empty signature. Add passes a wrapped project assembly's inner
 * object to the project's Add method, resolved by name on each call.
 */
namespace nCrunch.Module.XUnit3.ReflectionWrapper
{
    public class XunitProject
    {
        private const string _typeName = "Xunit.Runner.Common.XunitProject";
        public object Instance { get; }

        public XunitProject()
        {
            Instance = Xunit3Reflector.InvokeConstructor(Xunit3Assemblies.RunnerCommon, _typeName, null);
        }

        public void Add(XunitProjectAssembly assembly)
        {
            Xunit3Reflector.ResolveMethod(Xunit3Assemblies.RunnerCommon, _typeName, nameof(Add)).Invoke(Instance, new[] { assembly.Instance });
        }

        public override string ToString() => Instance.ToString();
    }
}

/*
 * Wraps an xUnit v3 runner project object created by reflection from RunnerCommon, so
 * PrepareEnvironment must have run first.
 */
using static nCrunch.Module.XUnit3.ReflectionWrapper.Xunit3Assemblies;

namespace nCrunch.Module.XUnit3.ReflectionWrapper
{
    public class XunitProject
    {
        private const string _typeName = "Xunit.Runner.Common.XunitProject";

        public XunitProject()
        {
            Instance = Xunit3Reflector.InvokeConstructor(RunnerCommon, _typeName, null);
        }

        public object Instance { get; }

        public void Add(XunitProjectAssembly assembly)
        {
            // Add is resolved again on every call and receives the wrapped assembly object, not
            // the wrapper.
            var method = Xunit3Reflector.ResolveMethod(RunnerCommon, _typeName, "Add");
            method.Invoke(Instance, new[] {assembly.Instance});
        }

        public override string ToString()
        {
            return Instance.ToString();
        }
    }
}

/*
 * Wraps an xunit runner object that exists only through reflection. The static factory builds it
 * from a wrapped project assembly and an in-process launcher. Find and Run then pass a message
 * sink and wrapped settings to it and return its nullable int result. Each call resolves its
 * method by name in Xunit3Assemblies.RunnerUtility, so PrepareEnvironment must have filled that
 * field first.
 */
using System.Reflection;
using nCrunch.Common.IO;

namespace nCrunch.Module.XUnit3.ReflectionWrapper
{
    public class Xunit3
    {
        private const string _typeName = "Xunit.Runner.v3.Xunit3";

        public object Instance { get; }

        private Xunit3(object instance)
        {
            Instance = instance;
        }
        
        public static Xunit3 ForDiscoveryAndExecution(XunitProjectAssembly projectAssembly, InProcessTestProcessLauncher testProcessLauncher)
        {
            // The factory method is static, so Invoke gets a null target; the two nulls fill the
            // second and third parameters of the four-argument call.
            return new(Xunit3Reflector.ResolveMethod(Xunit3Assemblies.RunnerUtility, _typeName, nameof(ForDiscoveryAndExecution)).Invoke(null, new object[] { projectAssembly.Instance, null, null, testProcessLauncher.Value }));
        }

        public int? Find(object messageSink, FrontControllerFindSettings settings)
        {
            return (int?)Xunit3Reflector.ResolveMethod(Xunit3Assemblies.RunnerUtility, _typeName, nameof(Find)).Invoke(Instance, new[] { messageSink, settings.Instance });
        }

        public int? Run(object messageSink, FrontControllerRunSettings settings)
        {
            return (int?)Xunit3Reflector.ResolveMethod(Xunit3Assemblies.RunnerUtility, _typeName, nameof(Run)).Invoke(Instance, new[] { messageSink, settings.Instance });
        }
    }
}

/*
 * Gathers descriptions of test frameworks from extension references. One in-memory logger is
 * registered under both logging interfaces, a registry built from the references collects the
 * descriptions, and the buffered log is written to the console before the result is returned.
 */
using nCrunch.Common;
using nCrunch.Common.Logging;
using nCrunch.Common.ModuleManagement;
using nCrunch.TestRuntime;
using System;

namespace nCrunch.TestExecution.Frameworks
{
    /// <summary>
    /// Deriving from MarshalByRefObject lets callers in another application domain use this object
    /// by reference.
    /// </summary>
    public class FrameworkDescriptionResolver : MarshalByRefObject, IFrameworkDescriptionResolver
    {
        public FrameworkDescriptionData GetDescriptionForEachFramework(ModuleExtensionReference[] testFrameworkExtensionReferences)
        {
            var logger = new InMemoryLogger();

            ServiceLocator.Instance.AddInstance<ILogger>(logger);
            ServiceLocator.Instance.AddInstance<ITestLogger>(logger);

            var registry = new TestFrameworkRegistry(testFrameworkExtensionReferences);
            var result = registry.GetDescriptionForEachFramework();

            Console.WriteLine(logger.GetLoggedData());
            
            return result;
        }
    }
}

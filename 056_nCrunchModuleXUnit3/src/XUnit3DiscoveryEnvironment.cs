/*
 * Runs xUnit v3 test discovery for one assembly in the current process and returns the tests
 * found. It prepares the xUnit environment from the original referenced assembly paths, then
 * builds a one-assembly xUnit project and front controller. It passes a DiscoveryMessageSink's
 * proxy to Find. It then blocks until the sink sees the discovery-complete message and returns the
 * tests the sink collected.
 */
using System;
using nCrunch.Common.IO;
using nCrunch.TestExecution.Frameworks;
using nCrunch.TestExecution.Reflection;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Module.XUnit3.ReflectionWrapper;
using nCrunch.TestExecution;
using Xunit3Assemblies = nCrunch.Module.XUnit3.ReflectionWrapper.Xunit3Assemblies;
using XunitProject = nCrunch.Module.XUnit3.ReflectionWrapper.XunitProject;
using XunitProjectAssembly = nCrunch.Module.XUnit3.ReflectionWrapper.XunitProjectAssembly;
using AssemblyMetadata = nCrunch.Module.XUnit3.ReflectionWrapper.AssemblyMetadata;
using Xunit3 = nCrunch.Module.XUnit3.ReflectionWrapper.Xunit3;
using InProcessTestProcessLauncher = nCrunch.Module.XUnit3.ReflectionWrapper.InProcessTestProcessLauncher;
using TestFrameworkOptions = nCrunch.Module.XUnit3.ReflectionWrapper.TestFrameworkOptions;
using FrontControllerFindSettings = nCrunch.Module.XUnit3.ReflectionWrapper.FrontControllerFindSettings;
using TestAssemblyConfiguration = nCrunch.Module.XUnit3.ReflectionWrapper.TestAssemblyConfiguration;

namespace nCrunch.Module.XUnit3
{
    public class XUnit3DiscoveryEnvironment : ITestFrameworkDiscoverer
    {
        public FrameworkTestSearchResult FindFrameworkTestsInAssembly(
            ReflectedAssembly assembly,
            FilePath assemblyFilePath,
            IList<FilePath> referencedAssemblyFilePaths,
            IList<FilePath> originalReferencedAssemblyFilePaths,
            ComponentUniqueName testComponentUniqueName,
            PlatformType platformType,
            DynamicProxy[] dynamicProxies)
        {
            Xunit3Assemblies.PrepareEnvironment(originalReferencedAssemblyFilePaths);
            var project = new XunitProject();
            var asm = new XunitProjectAssembly(project, assemblyFilePath.AbsolutePath, new AssemblyMetadata(3,".NETFramework,Version=v4.7.2"));
            project.Add(asm);
            var runner = Xunit3.ForDiscoveryAndExecution(asm, InProcessTestProcessLauncher.Instance);

            // With theories pre-enumerated, each data row of a theory can be reported as its own
            // test case.
            var findSettings = TestFrameworkOptions.ForDiscovery(new TestAssemblyConfiguration()
            {
                PreEnumerateTheories = true
            });

            // Single requires exactly one dynamic proxy and throws otherwise.
            var discoveryMessageSink = new DiscoveryMessageSink(dynamicProxies.Single(), new TestName.Factory(testComponentUniqueName), assembly);
            var pid = runner.Find(discoveryMessageSink.Proxy, new FrontControllerFindSettings(findSettings));

            // Find returns a process only when it started one; discovery here must run in this
            // process, so any returned process is treated as an error.
            if (pid != null)
                throw new Exception("Xunit did not start in current process (found process=" + pid + ")");

            // Blocks until discovery completes; without this wait the result could be read before
            // all cases are stored.
            discoveryMessageSink.WaitUntilDiscoveryComplete();

            return discoveryMessageSink.GetDiscoveryResult();
        }
    }
}

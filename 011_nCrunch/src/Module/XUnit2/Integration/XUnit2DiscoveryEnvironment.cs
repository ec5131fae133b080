/*
 * Discovers xUnit v2 tests in an assembly by loading the xUnit runtime dynamically, running its
 * discovery through a shared message sink, and returning the tests gathered in an
 * assembly-specific container. A reference to the alpha xunit2 library, a static-analysis setup or
 * an unresolved runtime each stops discovery with an exception. The inner sink of
 * XUnitTestFrameworkContainer.MessageSink is set before Find, so discovery messages reach
 * XUnitDiscoveryMessageSink, which fills the container. WaitUntilComplete finishes before the
 * container is read. Warnings other than the single-test-case fallback become an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Common.PerformanceTracking;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Frameworks;
using nCrunch.TestExecution.Frameworks.XUnit2;
using nCrunch.TestExecution.Reflection;
using nCrunch.TestExecution.Reflection.Clr;
using Xunit;

namespace nCrunch.Module.XUnit2.Integration
{
    public class XUnit2DiscoveryEnvironment : ITestFrameworkDiscoverer
    {
        /// <summary>
        /// False here; a subclass that overrides it to true makes discovery throw a UserException
        /// before any runtime is loaded.
        /// </summary>
        protected virtual bool IsStatic
        {
            get { return false; }
        }

        public FrameworkTestSearchResult FindFrameworkTestsInAssembly(
            ReflectedAssembly assembly, 
            FilePath assemblyFilePath,
            IList<FilePath> referencedAssemblyFilePaths,
            IList<FilePath> originalReferencedAssemblyFilePaths,
            ComponentUniqueName testComponentUniqueName,
            PlatformType platformType,
            DynamicProxy[] dynamicProxies)
        {
            if (referencedAssemblyFilePaths.Any(r => r.HasSameExtensionlessFileName("xunit2")))
                throw new Exception("NCrunch does not support the alpha release of xunit V2.  To use NCrunch with xunit V2, please update your version of xunit to the beta or later.");

            if (IsStatic)
                throw new UserException("NCrunch does not support static analysis for Xunit.  Please change your Framework Utilisation Type for XUnit V2 to DynamicAnalysis.");

            // Assigned inside the tracked lambda; if resolution yields null it stays null and is
            // rejected just below.
            Xunit2 discoverer = null;
            PerfTracker.TryTrackActivity("Resolve Xunit test discoverer", () => 
                discoverer = XUnitTestFrameworkContainer.GetDynamicFramework(assemblyFilePath, assemblyFilePath.Directory));

            if (discoverer == null)
                throw new UserException("NCrunch: The NCrunch Xunit execution adapter was unable to correctly resolve the Xunit runtime execution library (xunit.execution.*).  This library is required to discover and execute tests.  Please make sure you have xunit correctly installed and the library is being referenced by your test project.  Note that later versions of Xunit do not have support for earlier versions of .NET (such as v4.5).  You may need to upgrade the version of .NET used by your test project.");

            var messageSink = new XUnitDiscoveryMessageSink(new TestName.Factory(testComponentUniqueName), discoverer);
            var specificContainer = new XUnitNCrunchDiscoveredTestContainer((ClrAssembly)assembly);
            messageSink.Container = specificContainer;

            // Find reports through the shared container sink, so its inner sink must point at this
            // discovery sink before the call.
            XUnitTestFrameworkContainer.MessageSink.MessageSink = messageSink;
            PerfTracker.TryTrackActivity("Invoke Xunit test discovery", () =>
            {
                discoverer.Find(false, XUnitTestFrameworkContainer.MessageSink, new XUnitTestFrameworkOptions());
                XUnitTestFrameworkContainer.MessageSink.MessageSink.WaitUntilComplete();
            });

            // Every warning that isCriticalWarning does not exempt is joined with CRLF into a
            // single exception message.
            if (messageSink.Warnings.Any(isCriticalWarning))
                throw new Exception(messageSink.Warnings.Where(isCriticalWarning).JoinAsStrings("\r\n"));

            var result = new FrameworkTestSearchResult();
            result.FrameworkTests.AddRange(specificContainer.DiscoveredTests);
            return result;
        }

        /// <summary>
        /// Only texts containing the fallback-to-single-test-case phrase count as non-critical; a
        /// storage error warning from the sink, for example, returns true.
        /// </summary>
        bool isCriticalWarning(string warningText)
        {
            if (warningText.Contains("falling back to single test case"))
                return false;

            return true;
        }
    }
}

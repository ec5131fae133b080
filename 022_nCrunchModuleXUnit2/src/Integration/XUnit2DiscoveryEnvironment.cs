/*
 * Discovers xUnit v2 tests in a built assembly. It loads the xUnit runtime dynamically and lets it
 * report each test through a message sink into a container that turns each one into an NCrunch
 * framework test. Before any work, it rejects projects that reference an assembly named xunit2 and
 * it rejects static analysis. It then resolves the framework, points the shared
 * XUnitTestFrameworkContainer sink at the new sink and blocks until discovery finishes. Warnings
 * gathered by the sink abort discovery unless they are the single-test-case fallback notice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Common.PerformanceTracking;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Frameworks;
using nCrunch.TestExecution.Frameworks.XUnit2;
using nCrunch.TestExecution.Reflection;
using nCrunch.TestExecution.Reflection.Clr;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace nCrunch.Module.XUnit2.Integration;

public class XUnit2DiscoveryEnvironment : nCrunch.TestExecution.ITestFrameworkDiscoverer
{
    protected virtual bool IsStatic => false;

    public FrameworkTestSearchResult FindFrameworkTestsInAssembly(ReflectedAssembly assembly, FilePath assemblyFilePath, IList<FilePath> referencedAssemblyFilePaths, IList<FilePath> originalReferencedAssemblyFilePaths, ComponentUniqueName testComponentUniqueName, PlatformType platformType, DynamicProxy[] dynamicProxies)
    {
        // Any reference whose name without extension is xunit2 ends discovery with a plain
        // Exception rather than a UserException.
        if (referencedAssemblyFilePaths.Any(r => r.HasSameExtensionlessFileName("xunit2")))
            throw new Exception("NCrunch does not support the alpha release of xunit V2.  To use NCrunch with xunit V2, please update your version of xunit to the beta or later.");

        if (IsStatic)
            throw new UserException("NCrunch does not support static analysis for Xunit.  Please change your Framework Utilisation Type for XUnit V2 to DynamicAnalysis.");

        Xunit.Abstractions.ITestFrameworkDiscoverer testFramework = null;

        // The framework leaves the lambda through the captured local, so the null check below is
        // what turns an unresolved runtime into a user-facing error.
        PerfTracker.TryTrackActivity("Resolve Xunit test discoverer", () =>
        {
            testFramework = XUnitTestFrameworkContainer.GetDynamicFramework(assemblyFilePath, assemblyFilePath.Directory);
        });

        if (testFramework == null)
            throw new UserException("NCrunch: The NCrunch Xunit execution adapter was unable to correctly resolve the Xunit runtime execution library (xunit.execution.*).  This library is required to discover and execute tests.  Please make sure you have xunit correctly installed and the library is being referenced by your test project.  Note that later versions of Xunit do not have support for earlier versions of .NET (such as v4.5).  You may need to upgrade the version of .NET used by your test project.");

        var messageSink = new XUnitDiscoveryMessageSink(new TestName.Factory(testComponentUniqueName), testFramework);
            
        var container = new XUnitNCrunchDiscoveredTestContainer((ClrAssembly)assembly);
        messageSink.Container = container;

        // The shared container sink forwards to whatever sink is assigned here, so it must be set
        // before Find runs.
        XUnitTestFrameworkContainer.MessageSink.MessageSink = messageSink;

        PerfTracker.TryTrackActivity("Invoke Xunit test discovery", () =>
        {
            testFramework.Find(false, XUnitTestFrameworkContainer.MessageSink, new XUnitTestFrameworkOptions());
            // Waiting on the sink ensures every discovered test has been stored in the container
            // before the results are copied below.
            XUnitTestFrameworkContainer.MessageSink.MessageSink.WaitUntilComplete();
        });

        // All critical warnings are joined with CRLF into a single exception message.
        if (messageSink.Warnings.Any(isCriticalWarning))
            throw new Exception(messageSink.Warnings.Where(isCriticalWarning).JoinAsStrings("\r\n"));

        var searchResult = new FrameworkTestSearchResult();
        searchResult.FrameworkTests.AddRange(container.DiscoveredTests);
        return searchResult;
    }

    /// <summary>
    /// Only warnings containing the fallback phrase are tolerated; any other text, including an
    /// empty string, counts as critical.
    /// </summary>
    private bool isCriticalWarning(string warningText)
    {
        if (warningText.Contains("falling back to single test case"))
            return false;

        return true;
    }
}

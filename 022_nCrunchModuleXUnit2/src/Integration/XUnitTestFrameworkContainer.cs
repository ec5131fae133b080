using System.Collections.Generic;
using System.Linq;
using nCrunch.Common.IO;
using Xunit;

namespace nCrunch.Module.XUnit2.Integration;

/// <summary>
/// Holds one xUnit front controller per test assembly for the life of the process, so the test
/// cases found by discovery can be run by the controller that made them.
/// </summary>
public static class XUnitTestFrameworkContainer
{
    private static readonly Dictionary<FilePath, Xunit2> _frameworksByAssembly = new Dictionary<FilePath, Xunit2>();

    public static XUnitMessageSinkAdapter MessageSink { get; } = new XUnitMessageSinkAdapter();

    /// <summary>
    /// Returns null when the directory holds no xUnit execution library (xunit.execution.*),
    /// which the test project's build copies beside its assembly. The controller runs xUnit in
    /// this application domain, which the task runner has already set up for the test assembly.
    /// </summary>
    public static Xunit2 GetDynamicFramework(FilePath testAssemblyFilePath, DirectoryPath runtimeDirectory)
    {
        lock (_frameworksByAssembly)
        {
            if (_frameworksByAssembly.TryGetValue(testAssemblyFilePath, out var framework))
                return framework;

            if (!runtimeDirectory.GetFiles("xunit.execution.*.dll").Any())
                return null;

            framework = new Xunit2(AppDomainSupport.Denied, new NullSourceInformationProvider(), testAssemblyFilePath.AbsolutePath, null, false, null, MessageSink);
            _frameworksByAssembly[testAssemblyFilePath] = framework;
            return framework;
        }
    }
}

/*
 * Describes the xUnit v3 framework to the host. A project is matched through the xunit.v3.core and
 * xunit.v3.common assembly names, and xunit.*.dll files are skipped for abnormal reference checks
 * and preloading. The same discoverer and runtime environment types serve both .NET Framework and
 * .NET Core. The framework also requests one dynamic proxy that implements Xunit.Sdk.IMessageSink
 * from xunit.v3.common, backed by XunitMessageSink.
 */
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.ModuleManagement;
using nCrunch.Compiler;
using nCrunch.Compiler.PlatformTypes;
using nCrunch.TestExecution;
using nCrunch.TestExecution.PlatformTypes;
using nCrunch.TestExecution.Reflection;
using System.Linq;

namespace nCrunch.Module.XUnit3;

public class XUnit3TestFramework : TestFramework
{
    /// <summary>
    /// Used both as the description's framework name and as the owner of the requested proxy.
    /// </summary>
    public const string FrameworkName = "XUnit3";

    /// <summary>
    /// Extracts the test framework description.
    /// </summary>
    public override TestFrameworkDescription GetDescription() =>
        new()
        {
            FrameworkName = FrameworkName,
            AlignTestFrameworkMetadataWithLocalEnvironment = true,
            FrameworkAssemblyNames = new[]
            {
                new TestFrameworkAssemblyName("xunit.v3.core"),
                new TestFrameworkAssemblyName("xunit.v3.common"),
            },
            AssembliesExcludedFromAbnormalReferenceResolutionChecking = new[]
            {
                new FileSpec("xunit.*.dll"),
            },
            AssembliesExcludedFromPreloading = new[]
            {
                new FileSpec("xunit.*.dll"),
            },
            RuntimeEnvironments = new[]
            {
                TestFrameworkRuntimeEnvironmentReference.CreateForDotNetClassic<XUnit3FrameworkRuntimeEnvironment>(),
                TestFrameworkRuntimeEnvironmentReference.CreateForDotNetCore<XUnit3FrameworkRuntimeEnvironment>()
            },
            Discoverers = new[]
            {
                TestFrameworkDiscovererReference.CreateForDotNetClassic<XUnit3DiscoveryEnvironment>(TestDiscoveryMode.Discover),
                TestFrameworkDiscovererReference.CreateForDotNetCore<XUnit3DiscoveryEnvironment>(TestDiscoveryMode.Discover)
            }
        };

    /// <summary>
    /// First throws unless a referenced assembly's file name without its extension matches
    /// xunit.v3.common. The proxy's implementation is located by mapping XunitMessageSink's
    /// assembly location to the runtime path for the target platform.
    /// </summary>
    public override DynamicProxyInfo[] GetDynamicProxiesRequired(IBuildPlatformType platformType, FilePath[] referencedAssemblies) =>
        new[]
        {
            new DynamicProxyInfo(referencedAssemblies.First(a => a.HasSameExtensionlessFileName("xunit.v3.common")),
                "Xunit.Sdk", "IMessageSink", new ModuleTypeReference(platformType.GetRuntimeAssemblyPath(typeof(XunitMessageSink).Assembly.GetLocationOnDisk()), typeof(XunitMessageSink).FullName), FrameworkName, platformType.PlatformType)
        };
}

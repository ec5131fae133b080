/*
 * Describes xUnit v2 to NCrunch and adjusts a project's assembly references before build. The
 * description recognises projects through xunit.core or xunit2 references and prefers this
 * module's own copies of the assemblies holding ITestFrameworkExecutor and Xunit2. It excludes
 * xunit.*.dll from preloading and from abnormal-reference checks, and registers the same runtime
 * and discovery types for .NET Framework and .NET Core. AdjustAssemblyReferences makes sure
 * xunit.core and xunit.execution.desktop are both copied to the build output.
 */
using System.IO;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Compiler;
using nCrunch.Compiler.BuildDataExtraction;
using nCrunch.Module.XUnit2.Integration;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Frameworks.XUnit2;
using nCrunch.TestRuntime.DotNetCore;
using Xunit;
using Xunit.Abstractions;

namespace nCrunch.Module.XUnit2;

public class XUnit2TestFramework : TestFramework
{
    public override TestFrameworkDescription GetDescription()
    {
        return new TestFrameworkDescription
        {
            FrameworkName = "XUnit",

            FrameworkAssemblyNames = new[]
            {
                new TestFrameworkAssemblyName("xunit.core"),
                new TestFrameworkAssemblyName("xunit2"),
            },

            PriorityFrameworkAssemblyFilePaths = new[]
            {
                new TestFrameworkFileReference(typeof(ITestFrameworkExecutor).Assembly.GetLocationOnDisk(), PlatformType.DotNetClassic),
                new TestFrameworkFileReference(typeof(Xunit2).Assembly.GetLocationOnDisk(), PlatformType.DotNetClassic )
            },

            AssembliesExcludedFromAbnormalReferenceResolutionChecking = new[]
            {
                new FileSpec("xunit.*.dll")
            },

            AssembliesExcludedFromPreloading =
            new[]
            {
                new FileSpec("xunit.*.dll")
            },

            RuntimeEnvironments = new []
            {
                TestFrameworkRuntimeEnvironmentReference.CreateForDotNetClassic<XUnit2FrameworkRuntimeEnvironment>(),
                TestFrameworkRuntimeEnvironmentReference.CreateForDotNetCore<XUnit2FrameworkRuntimeEnvironment>()
            },

            Discoverers = new []
            {
                TestFrameworkDiscovererReference.CreateForDotNetClassic<XUnit2DiscoveryEnvironment>(TestDiscoveryMode.Default),
                TestFrameworkDiscovererReference.CreateForDotNetCore<XUnit2DiscoveryEnvironment>(TestDiscoveryMode.Default)
            }
        };
    }

    /// <summary>
    /// Does nothing unless xunit.core is referenced. Example: a project referencing only xunit.core
    /// gets xunit.execution.desktop.dll added, taken from xunit.core's folder or else from a
    /// matching content file, and both references are forced into the output. If neither file
    /// exists, the references are left unchanged.
    /// </summary>
    public override void AdjustAssemblyReferences(System.Collections.Generic.IList<AssemblyReferenceFile> existingAssemblyReferences, System.Collections.Generic.IList<FilePath> contentFilePaths)
    {
        var xunitCoreAssemblyReference = existingAssemblyReferences.FirstOrDefault(r => r.Path.HasSameExtensionlessFileName("xunit.core"));
        if (xunitCoreAssemblyReference == null)
            return;

        var xunitDesktopAssemblyReference = existingAssemblyReferences.FirstOrDefault(r => r.Path.HasSameExtensionlessFileName("xunit.execution.desktop"));
        if (xunitDesktopAssemblyReference == null)
        {
            var referenceFilePath = xunitCoreAssemblyReference.Path.Directory.GetFile("xunit.execution.desktop.dll");
            if (!referenceFilePath.Exists())
            {
                // The fallback matches content files named xunit.execution.desktop with any
                // extension.
                referenceFilePath = contentFilePaths.FirstOrDefault(c => c.HasSameExtensionlessFileName("xunit.execution.desktop"));
                if (referenceFilePath is null || !referenceFilePath.Exists())
                    return;
            }

            xunitDesktopAssemblyReference = new AssemblyReferenceFile { Path = referenceFilePath };
            existingAssemblyReferences.Add(xunitDesktopAssemblyReference);
        }

        // A desktop reference that already existed is forced to copy too, not only a newly added
        // one.
        xunitDesktopAssemblyReference.IsForcedCopyToBuildOutputDirectory = true;
        xunitCoreAssemblyReference.IsForcedCopyToBuildOutputDirectory = true;
    }
}

/*
 * After a successful build, copies the assembly that holds the test runtime's coverage event
 * listener into the build output directory, unless that assembly already lies under the Windows
 * directory. The preparation step does nothing.
 */
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Compiler;

namespace nCrunch.Core.PlatformTypes.DotNetClassic
{
    public class DotNetClassicBuildExtender : IPlatformBuildExtender
    {
        public void PrepareForProcessing(SnapshotComponent sourceComponent)
        {
        }

        public void ProcessSuccessfulBuildOutput(SnapshotComponent component, BuildOutput buildOutput, IList<ComponentReference> componentReferences)
        {
            var nCrunchTestRuntimeAssemblyPath = typeof(nCrunch.TestRuntime.DotNetCore.TestCoverageEventListener).Assembly.GetLocationOnDisk(throwIfNotExists: true);
            var windowsDirectory = System.Environment.GetEnvironmentVariable("windir");
            // When windir is unset, the directory check is skipped and the copy always happens.
            if (windowsDirectory != null && nCrunchTestRuntimeAssemblyPath.IsContainedInDirectory(DirectoryPath.FromAbsolutePath(windowsDirectory)))
                return;

            nCrunchTestRuntimeAssemblyPath.CopyTo(buildOutput.BuildOutputDirectory);
        }
    }
}

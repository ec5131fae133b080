using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Common.Serialization;
using nCrunch.Compiler;
using nCrunch.Compiler.PlatformTypes;
using nCrunch.Core.BuildManagement;
using nCrunch.Core.PlatformTypes.DotNetClassic;
using nCrunch.Core.PlatformTypes.DotNetCore;
using nCrunch.Core.ProcessManagement;
using nCrunch.Core.WorkspaceManagement;
using nCrunch.TaskRunner;
using Xunit;

namespace nCrunch.Tests.BuildIntegration
{
    /// <summary>
    /// xunit builds a new instance for each test, so every test gets its own copy of the sample in
    /// a new temporary workspace, which Dispose deletes.
    /// </summary>
    public class BuildIntegrationTests : IDisposable
    {
        /// <summary>
        /// Goes three levels up from the test's base directory, so this depends on the output
        /// layout.
        /// </summary>
        private static readonly DirectoryPath BinDirectory = DirectoryPath.FromAbsolutePath(Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "bin")));
        private static readonly DirectoryPath SampleDirectory = DirectoryPath.FromAbsolutePath(Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "Samples", "Sample")));
        private readonly DirectoryPath _workspace = DirectoryPath.FromAbsolutePath(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));

        public BuildIntegrationTests()
        {
            // bin and obj are left out so that earlier build output of the sample is not carried
            // into the workspace.
            foreach (var file in SampleDirectory.GetAllFiles("*").Where(f => !f.AbsolutePath.Contains("/bin/") && !f.AbsolutePath.Contains("/obj/")))
            {
                // Adding 1 skips the separator after the sample directory, leaving a relative path
                // such as "Library/Calculator.cs".
                var copy = _workspace.GetFile(file.AbsolutePath.Substring(SampleDirectory.AbsolutePath.Length + 1));
                copy.Directory.EnsureExists();
                file.CopyTo(copy);
            }
        }

        public void Dispose()
        {
            _workspace.Delete();
        }

        /// <summary>
        /// As BuildProcessLauncher runs it for `/VS dotnet`: the SDK's build engine prepares its sandbox and starts the
        /// .NET task runner there, whose RemoteBuildRunner loads the sample's projects into the SDK's MSBuild through
        /// nCrunch.BuildIntegration, analyses them and builds them.
        /// </summary>
        [Fact]
        public void TheSampleIsAnalysedAndBuiltByTheSdksMSBuildInTheDotNetTaskRunner()
        {
            // The build below depends on a successful restore, so its exit code must be 0.
            var restore = Process.Start(new ProcessStartInfo("dotnet", $"restore \"{_workspace.GetFile("Sample.sln").AbsolutePath}\" -v q -nologo") { UseShellExecute = false });
            restore.WaitForExit();
            Assert.Equal(0, restore.ExitCode);

            // These services are registered before the build engines are looked up.
            ServiceLocator.Instance.AddInstance<IWorkingDirectory>(new InstallDirectory());
            // Workspaces go under the test's own temporary directory, so Dispose removes them too.
            ServiceLocator.Instance.AddInstance<IWorkspaceAllocator>(new TemporaryWorkspaceAllocator(_workspace.GetDirectory("_workspaces")));
            ServiceLocator.Instance.AddInstance<IDotNetCoreSdk>(new DotNetCoreSdk());
            // First throws if no DotNetBuildEngine is installed.
            var buildSystem = BuildEngines.GetAllInstalledBuildEngines().Values.OfType<DotNetBuildEngine>().First().Parameters;
            buildSystem.SandboxResolver.InitialiseSandbox(EffectiveProcessorArchitecture.x64, "Build");

            var loader = buildSystem.SandboxResolver.ProcessLoader;
            var parameters = new ProcessLoadParameters(typeof(RemoteBuildRunner)).WithAppDomainBaseDirectory(BinDirectory).WithProcessorArchitecture(EffectiveProcessorArchitecture.x64).WithProcessLoader(loader)
                .WithEnvironmentVariable("MSBUILD_TELEMETRY_OPTOUT", "1").WithEnvironmentVariable("NCrunch.InstallPath", BinDirectory.AbsolutePath);
            // The same id is given to the launched process and to the pipe client, pairing them.
            var externalProcessId = Guid.NewGuid().ToString("N");
            var externalProcess = new ExternalProcess
            {
                ExternalProcessId = externalProcessId,
                LaunchedProcess = loader.LoadProcess(parameters, Process.GetCurrentProcess().Id, "callback", externalProcessId, false),
                PipeClient = loader.CreatePipeClient(new SerializationContract(new[] { typeof(TaskEnvironmentController), typeof(ProcessIdQuery), typeof(RemoteBuildRunner) }, true, false), true, externalProcessId)
            };
            try
            {
                Assert.True(externalProcess.LaunchedProcess.Start());
                loader.ConnectToProcess(externalProcess, parameters, null);
                // IpcTarget is read only after ConnectToProcess has run.
                var buildRunner = (IRemoteBuildRunner)externalProcess.IpcTarget;
                buildRunner.BuildableProjectAssemblyPath = BinDirectory.GetFile(buildSystem.BuildableProjectAssemblyFileName);
                buildRunner.BuildableProjectTypeName = buildSystem.BuildableProjectFullTypeName;
                // These three are set before AnalyseComponentBuild, which loads the project
                // through them.
                buildRunner.MSBuildDirectory = buildSystem.MSBuildDirectory;

                var projectFile = _workspace.GetDirectory("Library").GetFile("Library.csproj");
                var projectXml = projectFile.ReadContentAsString();
                var analysis = buildRunner.AnalyseComponentBuild(new ComponentLoadParameters
                {
                    ProjectFilePath = projectFile,
                    BuildXml = new BuildXml(projectXml),
                    SolutionDir = _workspace,
                    SolutionName = "Sample",
                    ImportExpressionsToEvaluate = new List<string>(),
                    PlatformTypeFactories = new IPlatformTypeFactory[] { new DotNetCorePlatformTypeFactory(), new DotNetClassicPlatformTypeFactory() },
                    BuildLogVerbosity = MSBuildLogVerbosity.Minimal
                });

                // The sample's Library project targets net48.
                Assert.Equal("net48", analysis.TargetFramework);
                Assert.Contains(projectFile.Directory.GetFile("Calculator.cs"), analysis.CodeFileDependencies);

                // The build reuses the platform type, references and framework that the analysis
                // found.
                var output = buildRunner.Build(new ComponentBuildParameters
                {
                    ProjectFilePath = projectFile,
                    BuildXml = new BuildXml(projectXml),
                    SolutionDir = _workspace,
                    SolutionName = "Sample",
                    PlatformType = analysis.PlatformType,
                    AssemblyReferences = analysis.AssemblyReferences,
                    TargetFramework = analysis.TargetFramework,
                    MSBuildLogLevel = MSBuildLogVerbosity.Minimal
                });

                Assert.Empty(output.BuildErrors);
                Assert.True(output.CompiledAssemblyFilePath.Exists(), output.CompiledAssemblyFilePath + " was not built");
            }
            finally
            {
                // The child process is ended even when an assert fails, before Dispose deletes the
                // workspace it ran in.
                externalProcess.Terminate();
                externalProcess.PipeClient.Dispose();
            }
        }

        private class InstallDirectory : IWorkingDirectory
        {
            public DirectoryPath Value => BinDirectory;
        }

        private class TemporaryWorkspaceAllocator : IWorkspaceAllocator
        {
            private readonly DirectoryPath _basePath;

            public TemporaryWorkspaceAllocator(DirectoryPath basePath)
            {
                _basePath = basePath;
            }

            /// <summary>
            /// Each allocation is a new directory named by a GUID. Nothing is created here.
            /// </summary>
            public DirectoryPath AllocateWorkspace() => _basePath.GetDirectory(Guid.NewGuid().ToString("N"));

            public DirectoryPath GetWorkspaceBasePath() => _basePath;

            /// <summary>
            /// One subdirectory per process id of the caller.
            /// </summary>
            public DirectoryPath GetWorkspaceBasePathForThisProcess() => _basePath.GetDirectory(Process.GetCurrentProcess().Id.ToString());
        }
    }
}

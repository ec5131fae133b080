/*
 * Runs build and build-analysis work in a separate pooled host process and talks to it over IPC.
 * Both public methods look up the build system for an engine id and hand a callback to
 * executeTaskUsingExternalProcess. That method prepares the sandbox, gets a process from the
 * external process manager using parameters from createProcessLoadParameters, and calls the
 * callback on the process's IRemoteBuildRunner once executeTaskOverIpc has set the project
 * assembly, type name and MSBuild directory on it. Results come back through a captured local
 * variable. Afterwards the process goes back to the compile pool, unless the IPC connection was
 * closed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Common.PerformanceTracking;
using nCrunch.Compiler;
using nCrunch.Core.Events;
using nCrunch.Core.Grid;
using nCrunch.Core.ProcessManagement;
using nCrunch.Core.Settings;
using nCrunch.Core.WorkspaceManagement;
using nCrunch.TaskRunner.Ipc;
using IExternalProcessManager = nCrunch.Core.ProcessManagement.IExternalProcessManager;

namespace nCrunch.Core.BuildManagement
{
    public class BuildProcessLauncher : IBuildProcessLauncher
    {
        /// <summary>
        /// Fetched once, in the constructor, through the service locator. Each call uses it to map
        /// a BuildEngineId to the BuildSystem whose parameters drive process setup and version
        /// warnings.
        /// </summary>
        private MSBuildEngineRegistry _msbuildEngineRegistry;
        
        private const string _buildProcessExeTitle = "Build";

        public BuildProcessLauncher()
        {
            _msbuildEngineRegistry = ServiceLocator.Get<MSBuildEngineRegistry>();
        }

        /// <summary>
        /// Builds one component in a host process and returns the runner's output. It returns null
        /// when the IPC connection closes before a result arrives, because that exception is caught
        /// inside executeTaskUsingExternalProcess and output is never assigned.
        /// </summary>
        public BuildOutput BuildComponentInExternalProcess(ComponentBuildParameters buildParameters,
            BuildEngineId buildEngineId,
            GridClientId client,
            IList<CustomVariable> customEnvironmentVariables,
            Guid taskId,
            GridClientDescription clientDescription,
            IDEDescriptor ideDescriptor)
        {
            BuildOutput output = null;

            var buildEngine = _msbuildEngineRegistry.GetBuildSystemById(buildEngineId);
            // The resolved framework version is written onto the parameters that are sent to the
            // remote runner. The same resolver is asked again when the process load parameters are
            // built.
            buildParameters.BuildProcessFrameworkVersion = buildEngine.BuildParameters.BuildProcessFrameworkVersionResolver.ResolveBuildProcessFrameworkVersion();

            executeTaskUsingExternalProcess(remoteBuildRunner =>
            {
                // Timing is recorded on the parameters' tracker before the remote call and on the
                // returned output's tracker after it, so each half of the IPC round trip is logged
                // on the object that crosses the boundary.
                buildParameters.PerfTracker.StartTrackingActivity("Send instructions to host process over IPC");
                output = remoteBuildRunner.Build(buildParameters);
                output.PerfTracker.StopTrackingActivity("Return results to engine over IPC");
            },
                buildParameters.BuildProcessProcessorArchitecture,
                client,
                buildEngine.BuildParameters,
                customEnvironmentVariables,
                taskId,
                clientDescription,
                buildParameters.DotNetCoreSdkVersion,
                ideDescriptor);

            // When the registry could not supply the expected MSBuild version (ExpectedVersion
            // differs from ReturnedVersion), a warning is added to the build output. If no output
            // came back, this step is skipped.
            if(!buildEngine.IsExpectedMSBuildVersion && output != null)
                output.BuildWarnings.Add(new ProjectBuildMessage{MessageText = string.Format($"NCrunch: This project has been built with {buildEngine.ReturnedVersion} because {buildEngine.ExpectedVersion} was not found on this server.  Some build tasks may fail when not executed using the correct version.")});

            return output;
        }

        /// <summary>
        /// Analyses a component's build in a host process on the local client. No task id, client
        /// description or SDK version is passed, so no TaskProcessIdAssignedEvent is published, no
        /// DOTNET_HOST_PATH is set, and the SDK override receives null. Returns null if the
        /// connection closes first.
        /// </summary>
        public ComponentBuildAnalysisResult AnalyseComponentBuildInExternalProcess(ComponentLoadParameters parameters, IList<CustomVariable> customEnvironmentVariables, IDEDescriptor ideDescriptor)
        {
            var buildEngine = _msbuildEngineRegistry.GetBuildSystemById(parameters.BuildEngineId);

            ComponentBuildAnalysisResult analysis = null;

            var workspaceBasePath = ServiceLocator.Get<IWorkspaceAllocator>().GetWorkspaceBasePathForThisProcess();

            executeTaskUsingExternalProcess(remoteBuildRunner =>
            {
                analysis = remoteBuildRunner.AnalyseComponentBuild(parameters);
            },
            parameters.BuildProcessEffectiveProcessorArchitecture,
            GridClientId.Local,
            buildEngine.BuildParameters,
            customEnvironmentVariables,
            null,
            null,
            null,
            ideDescriptor);

            return analysis;
        }

        /// <summary>
        /// Gets a host process, runs the task on it, and releases it. InitialiseSandbox must run
        /// before ConfigFile is read, because the config path given to the load parameters comes
        /// from the sandbox that was just set up.
        /// </summary>
        private void executeTaskUsingExternalProcess(Action<IRemoteBuildRunner> task, 
            EffectiveProcessorArchitecture processorArchitecture, 
            GridClientId client, 
            BuildSystemParameters buildSystemParameters, 
            IList<CustomVariable> customEnvironmentVariables,
            Guid? taskId,
            GridClientDescription clientDescription,
            DotNetCoreSdkVersion dotNetCoreSdkVersion,
            IDEDescriptor ideDescriptor)
        {
            buildSystemParameters.SandboxResolver.InitialiseSandbox(processorArchitecture, _buildProcessExeTitle);
            var configFile = buildSystemParameters.SandboxResolver.ConfigFile;

            ExternalProcess externalProcess = null;

            PerfTracker.TryTrackActivity("Acquire host process for build task", () =>
            {
                var loadParameters = createProcessLoadParameters(
                    processorArchitecture,
                    buildSystemParameters,
                    customEnvironmentVariables,
                    configFile,
                    dotNetCoreSdkVersion,
                    ideDescriptor);

                externalProcess = ServiceLocator.Get<IExternalProcessManager>().LoadExternalProcess(loadParameters, client);
            });

            // Only build calls pass a task id. Publishing the physical process id lets listeners
            // link that task to its host process.
            if (taskId != null)
                EventRouter.Publish(new TaskProcessIdAssignedEvent(taskId.Value, externalProcess.PhysicalProcessId, clientDescription));

            bool isConnectionOpen = true;

            try
            {
                // The buildable project assembly is found by its file name inside the working
                // directory.
                var buildableProjectAssemblyPath = ServiceLocator.Get<IWorkingDirectory>().Value.GetFile(buildSystemParameters.BuildableProjectAssemblyFileName);

                executeTaskOverIpc(task,
                    buildableProjectAssemblyPath,
                    buildSystemParameters.BuildableProjectFullTypeName,
                    buildSystemParameters.MSBuildDirectory,
                    externalProcess);
            }
            catch (IpcConnectionClosedException)
            {
                Logger.LogLine(LogVerbosity.Detailed, "The build task runner process has been terminated.");
                isConnectionOpen = false;
            }
            finally
            {
                if (isConnectionOpen)
                    ServiceLocator.Get<IExternalProcessManager>().StopUsingProcess(externalProcess, ProcessPoolType.Compile);
            }
        }

        /// <summary>
        /// Sets the assembly path, type name and MSBuild directory on the runner before invoking
        /// the task, so every task runs against the engine the caller chose.
        /// </summary>
        private static void executeTaskOverIpc(Action<IRemoteBuildRunner> task, 
            FilePath buildableProjectAssembly, 
            string buildableProjectTypeName,
            DirectoryPath msBuildDirectory, 
            ExternalProcess externalProcess)
        {
            // The process was loaded for the RemoteBuildRunner type, and its IPC target is cast
            // straight to the runner interface.
            var remoteBuildRunner = (IRemoteBuildRunner)externalProcess.IpcTarget;
            remoteBuildRunner.BuildableProjectAssemblyPath = buildableProjectAssembly;
            remoteBuildRunner.BuildableProjectTypeName = buildableProjectTypeName;
            remoteBuildRunner.MSBuildDirectory = msBuildDirectory;
            
            task(remoteBuildRunner);
        }

        /// <summary>
        /// Builds the load parameters: host type, config file, framework version, compile pool,
        /// memory limit from CoreSettings, processor architecture, sandbox loader, host title and a
        /// telemetry opt-out variable. ApplySdkOverride runs last, so it can see whether the custom
        /// variables already supplied the SDK resolver variables.
        /// </summary>
        private ProcessLoadParameters createProcessLoadParameters(
            EffectiveProcessorArchitecture processorArchitecture,
            BuildSystemParameters buildSystemParameters,
            IList<CustomVariable> customEnvironmentVariables,
            FilePath configFile,
            DotNetCoreSdkVersion dotNetCoreSdkVersion,
            IDEDescriptor ideDescriptor)
        {
            var result = new ProcessLoadParameters(typeof(RemoteBuildRunner))
                .WithConfigFilePath(configFile)
                .WithFrameworkVersion(buildSystemParameters.BuildProcessFrameworkVersionResolver.ResolveBuildProcessFrameworkVersion())
                .WithSignature(new ProcessSignature().Include("Compiler"))
                .WithProcessPoolType(ProcessPoolType.Compile)
                .WithLockOnWorkspaces() // Builds can happen at any time so never lock on any waorkspace
                .WithMemoryLimit((long)ServiceLocator.Get<CoreSettings>().BuildProcessMemoryLimit.Get())
                .WithProcessorArchitecture(processorArchitecture)
                .WithProcessLoader(buildSystemParameters.SandboxResolver.ProcessLoader)
                .WithExeHostTitle(_buildProcessExeTitle)
                .WithEnvironmentVariable("MSBUILD_TELEMETRY_OPTOUT", "1");

            foreach (var variable in customEnvironmentVariables)
                result.WithEnvironmentVariable(variable.VariableName, variable.Value);

            // MSBuild uses DOTNET_HOST_PATH to find the dotnet executable. For example, a
            // requested SDK 6.0.x or 8.0.x sets it, while 5.0.x or a null version leaves it unset.
            if (dotNetCoreSdkVersion != null && dotNetCoreSdkVersion.GetMajorVersion() >= 6)
            {
                result.WithEnvironmentVariable("DOTNET_HOST_PATH", DotNetCoreSdkDirectory.GetDotNetExeDirectory().GetFile(DotNetCoreSdkDirectory.DotNetExeFileName).AbsolutePath);
            }

            DotNetCoreSdkEnvironment.ApplySdkOverride(result, ideDescriptor, dotNetCoreSdkVersion);

            return result;
        }
    }
}

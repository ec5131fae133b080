/*
 * Finds an MSBuild executable for a build engine and runs command lines through it. Initialise
 * must be called first. For a Visual Studio build engine it picks the versioned or Current
 * msbuild.exe under that install; otherwise it picks the dotnet executable found by climbing three
 * directory levels from the engine's MSBuild dll. IsAvailable becomes true only when the chosen
 * file exists. Invoke then builds a hidden, redirected process start, passes it to
 * MSBuildCommandProcess, and logs both the command and its output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Compiler;
using nCrunch.Core.BuildManagement;
using nCrunch.Core.ProcessManagement;

namespace nCrunch.Core.PlatformTypes.DotNetCore
{
    public class MSBuildCommandTool : IMSBuildCommandTool
    {
        private FilePath _msbuildPath;
        private BuildEngineId _buildEngineId;
        private IDEDescriptor _ideDescriptor;
        public bool IsAvailable { get; private set; }

        public void Initialise(BuildEngineId buildEngine, IDEDescriptor ideDescriptor)
        {
            _buildEngineId = buildEngine;
            _ideDescriptor = ideDescriptor;

            if (buildEngine.IsVsBuildSystem)
            {
                var vsInstallationPath = new VsInstallationFinder().GetVSInstallPath(buildEngine.IdeVersion.Value);
                if (vsInstallationPath == null)
                    return;

                // Before VS2019 the folder is the version's int value followed by ".0"; from
                // VS2019 on it is Current.
                if (buildEngine.IdeVersion.Value < IDEVersion.VS2019)
                    _msbuildPath = vsInstallationPath.GetFile(@"MSBuild\" + (int) buildEngine.IdeVersion.Value + ".0" + @"\Bin\msbuild.exe");
                else
                    _msbuildPath = vsInstallationPath.GetFile(@"MSBuild\Current\Bin\msbuild.exe");

                if (!_msbuildPath.Exists())
                    return;
            }
            else
            {
                // The first Directory is the dll's own folder, so for a dll at D\sdk\V\MSBuild.dll
                // this yields the dotnet executable inside D.
                _msbuildPath = buildEngine.DotNetMSBuildDllPath.Directory.Directory.Directory.GetFile(DotNetCoreSdkDirectory.DotNetExeFileName);

                if (!_msbuildPath.Exists())
                    return;
            }

            // Reached only when the chosen file exists; every early return leaves IsAvailable
            // unchanged.
            IsAvailable = true;
        }

        public MSBuildInvocationResult Invoke(DirectoryPath workingDirectory, string commandLine, IList<CustomVariable> customEnvironmentVariables = null)
        {
            if (!IsAvailable)
                return new MSBuildInvocationResult { Failed = true, Message = "Unable to find an installed version of " + _buildEngineId.GetName() };

            // The dotnet executable needs the build verb, so a Restore command becomes "dotnet
            // build /t:Restore ..." while msbuild.exe gets the command line unchanged.
            if (!_buildEngineId.IsVsBuildSystem)
                commandLine = " build " + commandLine;

            Logger.LogLine("Invoking MSBuild: " + _msbuildPath.AbsolutePath + " " + commandLine);
            var result = new MSBuildCommandProcess().Invoke(createProcessStartInfo(_msbuildPath, _buildEngineId, workingDirectory, commandLine, customEnvironmentVariables));
            Logger.LogLine(result.TraceOutput);

            return result;
        }

        private ProcessStartInfo createProcessStartInfo(FilePath msbuildPath, BuildEngineId buildEngineId, DirectoryPath workingDirectory, string commandLine, IList<CustomVariable> customEnvironmentVariables)
        {
            var loadParameters = new ProcessLoadParameters(typeof(RemoteBuildRunner))
                .WithEnvironmentVariable("MSBUILD_TELEMETRY_OPTOUT", "1");

            // A null list is treated as empty.
            foreach (var customVariable in customEnvironmentVariables ?? new CustomVariable[0])
                loadParameters.WithEnvironmentVariable(customVariable.VariableName, customVariable.Value);

            if (!buildEngineId.IsVsBuildSystem)
            {
                // Sometimes MS Build fails to correctly evaluate Microsoft.Data.Tools.Schema.SqlTasks.targets in Microsoft.Data.Tools.Schema.Sql.SDK ver ^1.3.0
                // to combat this, we can explicitly set value of $(MSBuildSDKsPath) to resolve the issue
                if (!loadParameters.EnvironmentVariables.Keys.Any(key => string.Equals(key, "MSBuildSDKsPath", StringComparison.OrdinalIgnoreCase)))
                {
                    loadParameters.WithEnvironmentVariable("MSBuildSDKsPath", buildEngineId.DotNetMSBuildDllPath.Directory.GetDirectory("Sdks").AbsolutePath);
                }
            }

            DotNetCoreSdkEnvironment.ApplySdkOverride(loadParameters, _ideDescriptor);

            var startInfo = new ProcessStartInfo(msbuildPath.AbsolutePath, commandLine)
            {
                WorkingDirectory = workingDirectory.AbsolutePath,

                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,

                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            // The start info begins with the current process environment, so these entries replace
            // any variables with the same name.
            foreach (var envVariable in loadParameters.EnvironmentVariables)
                startInfo.EnvironmentVariables[envVariable.Key] = envVariable.Value;

            return startInfo;
        }
    }
}

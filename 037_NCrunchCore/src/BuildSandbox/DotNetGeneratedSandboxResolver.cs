/*
 * Prepares a build sandbox for a .NET build host. It merges MSBuild's deps.json with the build
 * integration's deps file and writes the result as the task runner's deps.json. It then copies in
 * both assemblies and MSBuild's runtimeconfig under the task runner's name. The base
 * InitialiseSandbox sets _sandbox and then calls getProcessLoader before prepareSandboxFiles, so
 * both overrides can use the sandbox directory. The null redirections and framework resolver
 * passed to the base are read only by the base methods these overrides replace.
 */
using System.Collections.Generic;
using System.Text;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Compiler;
using nCrunch.Core.BuildManagement;
using nCrunch.Core.PlatformTypes.DotNetCore;

namespace nCrunch.Core.BuildSandbox
{
    public class DotNetGeneratedSandboxResolver : GeneratedSandboxResolver
    {
        private readonly DotNetCoreFrameworkVersion _dotNetCoreFrameworkVersion;
        private readonly FilePath _msBuildPath;

        public DotNetGeneratedSandboxResolver(BindingRedirectBuilder bindingRedirectBuilder, DotNetCoreFrameworkVersion dotNetCoreFrameworkVersion, FilePath msBuildPath) : base(IDEVersion.VSLatest, null, null, bindingRedirectBuilder)
        {
            _dotNetCoreFrameworkVersion = dotNetCoreFrameworkVersion;
            _msBuildPath = msBuildPath;
        }

        protected override FilePath getProcessLoader(EffectiveProcessorArchitecture processorArchitecture, string exeTitle)
        {
            // The loader is stored in ProcessLoader as well as returned, because callers read the
            // property after initialisation.
            var processLoader = new Net6ProcessLoader(_sandbox, _dotNetCoreFrameworkVersion);
            ProcessLoader = processLoader;

            return processLoader.GetProcessExeFile(processorArchitecture);
        }

        protected override void prepareSandboxFiles()
        {
            const string dotNetBuildIntegrationName = "nCrunch.BuildIntegration.Net6";
            const string dotNetTaskRunnerName = "nCrunch.TaskRunner.Net6.x64";
            
            var resourceDirectory = ServiceLocator.Get<IWorkingDirectory>().Value;
            var dotNetCoreDepsMerger = new DotNetCoreDepsMerger();
            var depsFiles = new List<DepsFile>
            {
                new DepsFile("MSBuild.deps.json", _msBuildPath.ChangeExtension("deps.json").ReadContentAsString()),
                new DepsFile(dotNetBuildIntegrationName,resourceDirectory.GetFile($"{dotNetBuildIntegrationName}.deps.json").ReadContentAsString())
            };
            // This name matches the first DepsFile entry above, which is how the merger identifies
            // that input.
            var depsFilesToBeSkipped = new HashSet<string>() {"MSBuild.deps.json"};
            var mergedDepsFile = dotNetCoreDepsMerger.MergeDepsInOrderOfPriority(depsFiles, depsFilesToBeSkipped, new HashSet<string>());

            // Written as UTF-8 without a byte order mark.
            _sandbox.GetFile($"{dotNetTaskRunnerName}.deps.json").WriteContent(mergedDepsFile, new UTF8Encoding(false));
            resourceDirectory.GetFile($"{dotNetBuildIntegrationName}.dll").CopyTo(_sandbox);
            resourceDirectory.GetFile($"{dotNetTaskRunnerName}.dll").CopyTo(_sandbox);
            // Renamed to the task runner's name because the .NET host looks for
            // <app>.runtimeconfig.json beside the app.
            _msBuildPath.ChangeExtension("runtimeconfig.json").CopyTo(_sandbox.GetFile($"{dotNetTaskRunnerName}.runtimeconfig.json"));

            foreach (var file in _sandbox.GetFiles())
                Logger.LogLine(LogVerbosity.Info, "Build sandbox: " + file);
        }
    }
}

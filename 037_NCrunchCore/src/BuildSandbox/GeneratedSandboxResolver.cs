/*
 * Builds a private build-host sandbox directory per process and IDE version under the workspace's
 * BuildSystem folder. InitialiseSandbox runs under a lock and does its work once per instance. It
 * first deletes sandboxes left by processes that are no longer running. It then picks this
 * process's directory and asks getProcessLoader for the host executable. Files are copied only
 * when the sandbox or the host's config is missing. Subclasses replace getProcessLoader and
 * prepareSandboxFiles. getProcessLoader must set ProcessLoader. ConfigFile and ProcessLoader stay
 * null until initialisation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Compiler;
using nCrunch.Core.BuildManagement;
using nCrunch.Core.ProcessManagement;
using nCrunch.Core.WorkspaceManagement;
using nCrunch.TaskRunner;

namespace nCrunch.Core.BuildSandbox
{
    public class GeneratedSandboxResolver : IBuildSandboxResolver
    {
        private FilePath _buildConfigFile;
        protected DirectoryPath _sandbox;
        private readonly object _lockHandle = new object();
        private string _bindingRedirections;
        private IBuildProcessFrameworkVersionResolver _buildProcessFrameworkVersionResolver;
        private IDEVersion _vsVersion;
        private BindingRedirectBuilder _bindingRedirectBuilder;

        public GeneratedSandboxResolver(IDEVersion vsVersion, string bindingRedirections, IBuildProcessFrameworkVersionResolver buildProcessFrameworkVersionResolver, BindingRedirectBuilder bindingRedirectBuilder)
        {
            _bindingRedirectBuilder = bindingRedirectBuilder;
            _vsVersion = vsVersion;
            _buildProcessFrameworkVersionResolver = buildProcessFrameworkVersionResolver;
            _bindingRedirections = bindingRedirections;
        }

        public void InitialiseSandbox(EffectiveProcessorArchitecture processorArchitecture, string exeTitle)
        {
            lock (_lockHandle)
            {
                // Later calls return at once, even with a different architecture or exe title.
                if (_sandbox != null)
                    return;

                // Runs before this process's sandbox is created. Its own directory is named after
                // a live process id, so it is never a candidate for deletion.
                cleanUpDerelictSandboxes();

                // Gives <root>\<pid>\<vsVersion>, for example <root>\1234\<version> for process
                // 1234. Cleanup parses the first folder name as a process id.
                _sandbox = getSandboxRoot().GetDirectory($"{Process.GetCurrentProcess().Id}\\{_vsVersion}");
                var processLoaderExeFile = getProcessLoader(processorArchitecture, exeTitle);
                // The config is the loader exe's name plus ".config", beside the exe, e.g.
                // Host.exe gives Host.exe.config.
                _buildConfigFile = processLoaderExeFile.Directory.GetFile($"{processLoaderExeFile.GetFileName()}.config");
                
                // A sandbox that already holds the config is reused without copying.
                if (_sandbox.Exists() && _buildConfigFile.Exists())
                    return;

                _sandbox.EnsureExists();

                prepareSandboxFiles();
            }
        }

        protected virtual void prepareSandboxFiles()
        {
            var builderRedirections = _bindingRedirections;
            // A builder, when supplied, replaces the redirections string passed to the
            // constructor.
            if (_bindingRedirectBuilder != null)
                builderRedirections = _bindingRedirectBuilder.Builder().ToXml();
            
            foreach (var file in ServiceLocator.Get<IWorkingDirectory>().Value.GetFiles("nCrunch.BuildHost*.exe"))
            {
                var destinationPath = _sandbox.GetFile(file.GetFileName());
                file.CopyTo(destinationPath);

                var buildConfigFile = file.Directory.GetFile(file.GetFileName() + ".config");
                var destinationConfigPath = _sandbox.GetFile(buildConfigFile.GetFileName());
                // Inserts the redirects before each closing </runtime> tag. A config without that
                // tag is copied unchanged.
                var adjustedConfig = buildConfigFile.ReadContentAsString().Replace("</runtime>", builderRedirections + "  </runtime>");

                destinationConfigPath.WriteContent(adjustedConfig, new UTF8Encoding(false));
            }

            // Strips ".Net6" from the assembly's file name so the plain variant is copied, e.g.
            // X.Net6.exe becomes X.exe.
            var processIdQueryExe = typeof(ProcessIdQuery).Assembly.GetLocationOnDisk(true).GetFileName().Replace($".Net6", "");
            ServiceLocator.Get<IWorkingDirectory>().Value.GetFile(processIdQueryExe).CopyTo(_sandbox);
        }

        protected virtual FilePath getProcessLoader(EffectiveProcessorArchitecture processorArchitecture, string exeTitle)
        {
            ProcessLoader = new DefaultProcessLoader(_sandbox);
            var frameworkVersion = _buildProcessFrameworkVersionResolver.ResolveBuildProcessFrameworkVersion();

            return ProcessLoader.GetProcessExeFile(frameworkVersion, processorArchitecture, exeTitle);
        }

        private static DirectoryPath getSandboxRoot()
        {
            var sandboxRoot = ServiceLocator.Get<IWorkspaceAllocator>().GetWorkspaceBasePath().GetDirectory("BuildSystem");
            sandboxRoot.EnsureExists();

            // Under the System folder the root switches to CommonApplicationData itself. No
            // BuildSystem subfolder is added there, and that root is not ensured.
            if (sandboxRoot.IsContainedInDirectory(DirectoryPath.FromSpecialFolder(Environment.SpecialFolder.System)))
                sandboxRoot = DirectoryPath.FromSpecialFolder(Environment.SpecialFolder.CommonApplicationData);
            
            return sandboxRoot;
        }

        private void cleanUpDerelictSandboxes()
        {
            var sandboxRoot = getSandboxRoot();
            if (!sandboxRoot.Exists())
                return;

            var sandboxes = sandboxRoot.GetDirectories();

            // A snapshot taken once. A process started after this point does not protect its
            // directory.
            var processIds = Process.GetProcesses().Select(p => p.Id).ToHashSet();

            foreach (var sandbox in sandboxes)
            {
                // Directories whose names are not integers are left alone.
                if (!int.TryParse(sandbox.GetName(), out var pid))
                    continue;

                // If a dead process's id has been reused by a running process, its directory is
                // kept.
                if (!processIds.Contains(pid))
                    try
                    {
                        sandbox.Delete();
                    }
                    catch
                    {
                        // if we can't delete the sandbox, carry on
                    }
            }
        }

        public FilePath ConfigFile => _buildConfigFile;
        public IProcessLoader ProcessLoader { get; protected set; }
    }
}

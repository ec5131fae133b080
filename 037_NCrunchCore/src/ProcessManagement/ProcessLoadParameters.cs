/*
 * Collects the settings used to launch an external process that hosts an IPC target type. The
 * constructor fills in defaults. Each With method sets one value and returns the same instance, so
 * calls can be chained, for example Create<T>().WithMemoryLimit(x).WithTag("a"). Public setters
 * are private, so values change only through these methods. Values that are never set stay at
 * their default: null, false, zero, or no value for the nullable architecture and framework.
 */
using System;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Compiler;
using nCrunch.Compiler.Workspacing;
using System.Collections.Generic;
using System.Diagnostics;
using nCrunch.Core.PlatformTypes;
using nCrunch.Core.PlatformTypes.DotNetCore;

namespace nCrunch.Core.ProcessManagement
{
    public class ProcessLoadParameters
    {
        public static ProcessLoadParameters Create<TIpcTargetType>()
        {
            // Shorthand for the constructor that takes the type argument as the IPC target.
            return new ProcessLoadParameters(typeof (TIpcTargetType));
        }

        private IDictionary<string, string> _environmentVariables = new Dictionary<string, string>();

        public ProcessLoadParameters(Type ipcTargetType)
        {
            IpcTargetType = ipcTargetType;
            // The default base directory is the folder holding the target type's assembly;
            // WithAppDomainBaseDirectory can replace it.
            AppDomainBaseDirectory = ipcTargetType.Assembly.GetLocationOnDisk().Directory;
            ProcessSignature = new ProcessSignature();
            // Loader used when neither WithProcessLoader nor WithProcessLoaderForCurrentPlatform
            // is called.
            ProcessLoader = new DefaultProcessLoader(null, false);
            WorkspacesLocked = new Workspace[] {};
            // Monitoring of the owning process is on by default; only
            // WithNoMonitoringOfOwningProcess turns it off.
            MonitorOwningProcess = true;
            Tags = new List<string>();
            // Launched processes run at idle priority unless WithPriority is called.
            Priority = ProcessPriorityClass.Idle;
        }

        public ProcessLoadParameters WithNoMonitoringOfOwningProcess()
        {
            MonitorOwningProcess = false;
            return this;
        }

        public Boolean MonitorOwningProcess { get; private set; }
        public Boolean NoTerminationOnExit { get; private set; }
        public Boolean SelfTerminateOnComplete { get; private set; }

        public ProcessLoadParameters WithSelfTerminateOnComplete()
        {
            SelfTerminateOnComplete = true;
            return this;
        }

        public Type IpcTargetType { get; private set; }

        public Int64 MemoryLimit { get; private set; }

        public ProcessLoadParameters WithMemoryLimit(Int64 memoryLimit)
        {
            MemoryLimit = memoryLimit;
            return this;
        }

        public ProcessLoadParameters WithAppDomainBaseDirectory(DirectoryPath appDomainBaseDirectory)
        {
            AppDomainBaseDirectory = appDomainBaseDirectory;
            return this;
        }

        public DirectoryPath AppDomainBaseDirectory { get; private set; }


        public ProcessLoadParameters WithConfigFilePath(FilePath configFilePath)
        {
            ConfigFilePath = configFilePath;
            return this;
        }

        public FilePath ConfigFilePath { get; private set; }


        public ProcessLoadParameters WithProcessPoolType(ProcessPoolType processPoolType)
        {
            ProcessPoolType = processPoolType;
            return this;
        }

        public ProcessPoolType ProcessPoolType { get; private set; }


        /// <summary>
        /// The array replaces any earlier lock list; with no arguments it becomes empty.
        /// </summary>
        public ProcessLoadParameters WithLockOnWorkspaces(params Workspace[] workspacesLocked)
        {
            WorkspacesLocked = workspacesLocked;
            return this;
        }

        public Workspace[] WorkspacesLocked { get; private set; }

        public ProcessLoadParameters WithFrameworkVersion(DotNetClassicFrameworkVersion frameworkVersion)
        {
            FrameworkVersion = frameworkVersion;
            return this;
        }

        /// <summary>
        /// Stays null until WithFrameworkVersion is called.
        /// </summary>
        public DotNetClassicFrameworkVersion? FrameworkVersion { get; private set; }


        public ProcessLoadParameters WithProcessorArchitecture(EffectiveProcessorArchitecture processorArchitecture)
        {
            ProcessorArchitecture = processorArchitecture;
            return this;
        }

        /// <summary>
        /// Stays null until WithProcessorArchitecture is called.
        /// </summary>
        public EffectiveProcessorArchitecture? ProcessorArchitecture { get; private set; }

        public ProcessLoadParameters WithSignature(ProcessSignature processSignature)
        {
            ProcessSignature = processSignature;
            return this;
        }

        public ProcessSignature ProcessSignature { get; private set; }

        public ProcessLoadParameters WithProxyProcessFilePath(FilePath proxyProcessFilePath)
        {
            ProxyProcessFilePath = proxyProcessFilePath;
            return this;
        }

        public FilePath ProxyProcessFilePath { get; private set; }

        public ProcessLoadParameters WithDirectoryToCleanUpOnTermination(DirectoryPath directoryToCleanUpOnTermination)
        {
            DirectoryToCleanUpOnTermination = directoryToCleanUpOnTermination;
            return this;
        }

        /// <summary>
        /// Returns the live dictionary, not a copy, so callers see later WithEnvironmentVariable
        /// calls.
        /// </summary>
        public IDictionary<string, string> EnvironmentVariables => _environmentVariables;

        public ProcessLoadParameters WithEnvironmentVariable(string name, string value)
        {
            // Setting the same name again overwrites the earlier value.
            _environmentVariables[name] = value;
            return this;
        }

        public DirectoryPath DirectoryToCleanUpOnTermination { get; private set; }

        public ProcessLoadParameters WithKnownAssemblyFilePaths(IList<FilePath> knownAssemblyFilePaths)
        {
            KnownAssemblyFilePaths = knownAssemblyFilePaths;
            return this;
        }

        /// <summary>
        /// Stays null unless WithKnownAssemblyFilePaths is called.
        /// </summary>
        public IList<FilePath> KnownAssemblyFilePaths { get; private set; }

        public ProcessLoadParameters WithExeHostTitle(String exeTitle)
        {
            ExeTitle = exeTitle;
            return this;
        }

        public string ExeTitle { get; private set; }

        public ProcessLoadParameters WithProcessLoader(IProcessLoader processLoader)
        {
            ProcessLoader = processLoader;
            return this;
        }

        /// <summary>
        /// Chooses an appropriate loader for the current platform.
        /// </summary>
        public ProcessLoadParameters WithProcessLoaderForCurrentPlatform(DirectoryPath sandbox)
        {
            // The framework is fixed at net6.0-windows, and the sandbox directory is passed
            // through to the loader.
            ProcessLoader = new Net6ProcessLoader(sandbox, new DotNetCoreFrameworkVersion("net6.0-windows"));
            return this;
        }

        public IProcessLoader ProcessLoader { get; private set; }

        public IList<string> Tags { get; private set; }

        public ProcessLoadParameters WithTag(string tag)
        {
            // Tags are appended in call order; duplicates are kept.
            Tags.Add(tag);
            return this;
        }

        public Boolean StringCachingAllowed { get; private set; }

        /// <summary>
        /// Called with no argument, this turns caching on.
        /// </summary>
        public ProcessLoadParameters WithStringCachingAllowed(Boolean stringCachingAllowed = true)
        {
            StringCachingAllowed = stringCachingAllowed;
            return this;
        }

        public ProcessPriorityClass Priority { get; private set; }

        public ProcessLoadParameters WithPriority(ProcessPriorityClass priority)
        {
            Priority = priority;
            return this;
        }

        public ProcessLoadParameters WithNoTerminationOnExit()
        {
            NoTerminationOnExit = true;
            return this;
        }

        public override string ToString()
        {
            // IpcTargetType cannot be null here, because the constructor already read its
            // Assembly.
            return $"Exe: {ExeTitle}, Loader {ProcessLoader}, Target {IpcTargetType}, Assembly {IpcTargetType.Assembly}, Architecture {ProcessorArchitecture}, Framework {FrameworkVersion}";
        }
    }
}

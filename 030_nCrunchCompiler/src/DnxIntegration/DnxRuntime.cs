/*
 * Prepares a patched copy of a DNX runtime and loads it into the current process. The constructor
 * makes sure a per-architecture, per-version copy exists under the workspace; the first time, it
 * copies the runtime from DNX_HOME and rewrites its runtime assembly. It then loads the runtime,
 * application host, Roslyn sources and CoreCLR assemblies from that copy and wires a CoreHost into
 * the CoreCLR loader through static state. Later callers use RuntimeAssembly and
 * GetApplicationHostContext, which depend on those loaded assemblies.
 */
using System;
using nCrunch.Common.IO;
using nCrunch.Common.LanguageExtensions.BooleanExtensions;
using System.Reflection;
using nCrunch.Common;

namespace nCrunch.Compiler.DnxIntegration
{
    public class DnxRuntime
    {
        private Assembly _runtimeAssembly;
        private Assembly _applicationHostDlls;
        private Assembly _dnxRunnerDll;
        private Assembly _coreClrHostDll;
        /// <summary>
        /// The workspace copy of the runtime, not the DNX_HOME original; every assembly the
        /// constructor loads comes from here.
        /// </summary>
        private DirectoryPath _manipulatedRuntimeInstallDirectory;

        public DnxRuntime(string runtimeVersion, ProcessorArchitecture processorArchitecture, DirectoryPath workspaceBasePath)
        {
            ManipulatedRuntimeInstallDirectory = CreateRuntimeInstallDirectory(processorArchitecture, runtimeVersion, workspaceBasePath);
            // An existing directory is taken as a finished install, so copying and patching happen
            // only once per architecture and version.
            if (ManipulatedRuntimeInstallDirectory.Exists().Not())
            {
                InstallRuntime(ManipulatedRuntimeInstallDirectory, processorArchitecture, runtimeVersion);
            }

            FilePath runtimeAssemblyPath = GetRuntimeAssemblyPath(ManipulatedRuntimeInstallDirectory);
            // Even a reused copy must still contain the runtime assembly; the message tells the
            // user to re-run the setup.
            if (runtimeAssemblyPath.Exists().Not())
            {
                throw new UserException("Unable to locate required DNX assembly: " + runtimeAssemblyPath + " - Please re-run nCrunch.SetupLaunchConfigurationsInRuntimeHost to resolve this issue.");
            }

            FilePath applicationHostDllPath = GetApplicationHostDllPath(ManipulatedRuntimeInstallDirectory);
            // The application host assembly is optional. When it is absent, the field stays null
            // and is passed as null to every context that GetApplicationHostContext builds.
            if (applicationHostDllPath.Exists())
            {
                _applicationHostDlls = Assembly.LoadFrom(applicationHostDllPath.AbsolutePath);
            }

            _runtimeAssembly = Assembly.LoadFrom(runtimeAssemblyPath.AbsolutePath);
            // These two assemblies must sit beside the runtime assembly; LoadFrom throws if a file
            // is missing.
            _dnxRunnerDll = Assembly.LoadFrom(runtimeAssemblyPath.Directory.GetFile("Microsoft.Framework.Runtime.Roslyn.Sources.dll").AbsolutePath);
            _coreClrHostDll = Assembly.LoadFrom(runtimeAssemblyPath.Directory.GetFile("Microsoft.Framework.Runtime.CoreCLR.dll").AbsolutePath);

            // Runs last because it needs all three assemblies loaded above.
            LoadRuntimeHost();
        }

        /// <summary>
        /// Creates a CoreHost from the runtime assembly and registers a directory watcher for the
        /// CoreCLR CoreHost type through WatchDirectory. It then hands the CoreHost to a loader
        /// container and stores that container in the static LoaderContainer.Instance field of the
        /// CoreCLR assembly. The container gets its CoreHost before it is published, so code
        /// reading the static field sees a complete container.
        /// </summary>
        private void LoadRuntimeHost()
        {
            var coreHostInstance = DnxReflectionHelper.CreateInstance(new object[0], new ReflectionSearchPath(_runtimeAssembly, "Microsoft.Framework.Runtime.CoreCLR.CoreHost"));
            var directoryWatcher = DnxReflectionHelper.CreateInstance(new object[0], new ReflectionSearchPath(_dnxRunnerDll, "Microsoft.AspNet.Hosting.DomainCoreHostDirectoryWatcher"));

            var patchType = _coreClrHostDll.GetType("Microsoft.Framework.Runtime.CoreCLR.CoreHost");
            // Looks up exactly the public instance overload taking (Type, object); if none
            // matches, GetMethod returns null and the Invoke below throws.
            var setDirectory = coreHostInstance.GetType().GetMethod("WatchDirectory", BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(Type), typeof(object) }, null);
            setDirectory.Invoke(coreHostInstance, new object[]
                                                  {
                                                      patchType,
                                                      directoryWatcher
                                                  });

            var loaderContainer = DnxReflectionHelper.CreateInstance(new object[0], new ReflectionSearchPath(_dnxRunnerDll, "Microsoft.AspNet.Hosting.DomainHostContextLoaderContainer"));
            loaderContainer.GetType().GetProperty("CoreHost").SetValue(loaderContainer, coreHostInstance, null);

            var loadedLoaderContainerType = _coreClrHostDll.GetType("Microsoft.Framework.Runtime.CoreCLR.LoaderContainer");
            var loadedLoaderContainerInstance = loadedLoaderContainerType.GetField("Instance", BindingFlags.Static | BindingFlags.Public);
            loadedLoaderContainerInstance.SetValue(null, loaderContainer);
        }

        private void InstallRuntime(DirectoryPath destinationInstallDirectory, ProcessorArchitecture processorArchitecture, string version)
        {
            DirectoryPath sourceDirectory = GetRuntimeDirectory(processorArchitecture, version);
            // The work happens in a sibling directory with a .nCrunchPatching suffix, and only the
            // patched result is moved to the final name. This way the constructor's existence
            // check never accepts a half-copied or unpatched runtime.
            DirectoryPath nCrunchDirectory = DirectoryPath.FromAbsolutePath(destinationInstallDirectory.AbsolutePath + ".nCrunchPatching");

            sourceDirectory.CopyAll(nCrunchDirectory);
            PatchRuntimeAssembly(GetRuntimeAssemblyPath(nCrunchDirectory));
            nCrunchDirectory.Move(destinationInstallDirectory);
        }

        private void PatchRuntimeAssembly(FilePath runtimeAssemblyPath)
        {
            var manipulator = new DnxRuntimeAssemblyManipulator(runtimeAssemblyPath);
            manipulator.AddEnvironmentVariableResolverWithDependencyWalkerInjection();
            manipulator.SaveAssembly();
        }

        private FilePath GetRuntimeAssemblyPath(DirectoryPath runtimeInstallDirectory)
        {
            return runtimeInstallDirectory.GetFile("Microsoft.Framework.Runtime.dll");
        }

        private FilePath GetApplicationHostDllPath(DirectoryPath runtimeInstallDirectory)
        {
            return runtimeInstallDirectory.GetFile("Microsoft.Framework.Runtime.ApplicationHost.dll");
        }

        private DirectoryPath CreateRuntimeInstallDirectory(ProcessorArchitecture processorArchitecture, string version, DirectoryPath runtimeBasePath)
        {
            // The folder name joins the enum name and the version; for example,
            // ProcessorArchitecture.Amd64 with version "v" gives DnxRuntime_Amd64.v.
            return runtimeBasePath.GetDirectory("DnxRuntime_" + processorArchitecture + "." + version);
        }

        private DirectoryPath GetRuntimeDirectory(ProcessorArchitecture processorArchitecture, string version)
        {
            DirectoryPath dnxHome = GetRequiredEnvironmentVariableAsDirectoryPath();
            // The source is DNX_HOME\runtimes\dnx-clr-win-<architecture>.<version>, built from the
            // same two values that name the workspace copy.
            DirectoryPath runtimeDirectory = dnxHome.GetDirectory("runtimes").GetDirectory("dnx-clr-win-" + processorArchitecture + "." + version);
            if (runtimeDirectory.Exists().Not())
            {
                throw new UserException("Unable to locate required DNX runtime in %DNX_HOME% path: " + runtimeDirectory + " - Please ensure that the DNX package requested by your configuration is properly installed.");
            }

            return runtimeDirectory;
        }

        private static DirectoryPath GetRequiredEnvironmentVariableAsDirectoryPath()
        {
            string dnxHomePath = System.Environment.GetEnvironmentVariable("DNX_HOME");
            // A value for which IsEmptyOrNull holds fails here with a user-facing message, before
            // any path parsing.
            if (dnxHomePath.IsEmptyOrNull())
            {
                throw new UserException("nCrunch environment for compiling DNX projects requires DNX_HOME environment variable, which is unset.");
            }

            // Any failure to parse the value as an absolute path is reported as a UserException;
            // the original exception is not kept.
            try
            {
                return DirectoryPath.FromAbsolutePath(dnxHomePath);
            }
            catch
            {
                throw new UserException("nCrunch is unable to interpret the environmental variable DNX_HOME.");
            }
        }

        public Assembly RuntimeAssembly
        {
            get
            {
                return _runtimeAssembly;
            }
        }

        public DirectoryPath ManipulatedRuntimeInstallDirectory
        {
            get { return _manipulatedRuntimeInstallDirectory; }
            private set { _manipulatedRuntimeInstallDirectory = value; }
        }

        /// <summary>
        /// Each call builds a new context from the loaded runtime and the optional application host
        /// assembly; frameworkName is passed through unchanged.
        /// </summary>
        public ReflectedApplicationHostContext GetApplicationHostContext(DirectoryPath projectDirectory, string buildConfiguration, object frameworkName)
        {
            return new ReflectedApplicationHostContext(_runtimeAssembly, _applicationHostDlls, projectDirectory, buildConfiguration, frameworkName);

        }
    }
}

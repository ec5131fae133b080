/*
 * Sets up how .NET Core test projects are built and run. It gathers the NuGet packages a test
 * environment needs and restores missing ones after all projects load. It widens the reference set
 * used for instrumentation and picks runtime assemblies, event listener types, the build extender
 * and the process loader. The package list read from deps files lives in a static field shared by
 * all instances, filled under a lock by GetRequiredPackageDependencies. AllProjectsLoaded does
 * nothing unless that call has already run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Compiler;
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.PlatformTypes;
using nCrunch.Core.GlobalErrorHandling;
using nCrunch.Core.ProcessManagement;
using nCrunch.Core.WorkspaceManagement;
using nCrunch.TestExecution;
using nCrunch.TestExecution.PlatformTypes;
using nCrunch.TestRuntime.DotNetCore;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection;

namespace nCrunch.Core.PlatformTypes.DotNetCore
{
    [Serializable]
    public class DotNetCorePlatformType : ICorePlatformType
    {
        /// <summary>
        /// Filled once per process from every deps.json file in the working directory and shared by
        /// every instance. Null means no component has asked for dependencies yet, and
        /// ensureRequiredPackagesAreInstalled treats that as nothing to do.
        /// </summary>
        private static List<UserNugetPackageDependency> _requiredNugetPackages;
        /// <summary>
        /// Guards the one-time fill of the static list so concurrent callers do not both parse deps
        /// files.
        /// </summary>
        private static object _requiredNugetPackagesLockHandle = new object();

        /// <summary>
        /// Parsed once from the moniker in the constructor, then handed to the build extender and
        /// process loader, which read its version string and task runner identifier.
        /// </summary>
        public DotNetCoreFrameworkVersion _targetFrameworkVersion;
        private string _targetFramework;

        public bool UsesMSTestDeploymentDirectories
        {
            get { return false; }
        }

        public PlatformType PlatformType
        {
            get { return PlatformType.DotNetCore; }
        }

        public DotNetCorePlatformType(string targetFramework)
        {
            _targetFramework = targetFramework;
            _targetFrameworkVersion = new DotNetCoreFrameworkVersion(targetFramework);
        }

        public ComparableTargetFramework GetComparableTargetFramework()
        {
            return new ComparableTargetFramework(_targetFramework);
        }

        public FilePath GetRuntimeAssemblyReference(SnapshotComponent component, FilePath reference)
        {
            return reference;
        }

        public void CheckPlatformBeforeBuildingRuntimeEnvironment()
        {
            // Only monikers parsed as netcoreapp or next-generation versions pass; a netstandard
            // target falls into the "1.1.0" branch and is rejected here.
            if (!_targetFrameworkVersion.IsNetCoreApp)
                throw new UserException(@"NCrunch cannot execute tests for this project because it is set to target a platform that NCrunch cannot build a runtime environment for.  Please retarget this project to a supported runtime platform or disable the test framework through NCrunch project-level configuration.  If you are trying to use NCrunch with a .NET Standard test project, please see https://docs.example/documentation/considerations-and-constraints_netstandard-test-projects");
        }

        public string GetNuspecVersionString()
        {
            return _targetFrameworkVersion.GetNuspecVersionString();
        }

        /// <summary>
        /// Returns the union of two sources: every version folder of the framework package under
        /// the component's NuGet package directories, plus the process-wide list from deps files.
        /// Distinct drops repeats as the package type compares them. For example, one directory
        /// with "3.1.0" and "6.0.5" and another with "3.1.0" contribute three entries before
        /// de-duplication.
        /// </summary>
        public UserNugetPackageDependency[] GetRequiredPackageDependencies(SnapshotComponent component)
        {
            var frameworkPackage = "Microsoft.NETCore.App";

            var nugetPackages = component.LoadOutput.NugetPackageDirectories;

            var detectedPackages = new List<UserNugetPackageDependency>();
            foreach (var nugetPackageDirectory in nugetPackages)
            {
                var packagesRoot = nugetPackageDirectory.GetDirectory(frameworkPackage);
                if (!packagesRoot.Exists())
                    continue;

                foreach (var availableVersion in packagesRoot.GetDirectories())
                {
                    var package = UserNugetPackageDependency.GetFromCache(frameworkPackage, availableVersion.GetName());
                    detectedPackages.Add(package);
                }
            }

            // Parsing of deps files requires loading of the Newtonsoft.Json library, which is slow.  We cache the result
            // because we don't want to do this for each component.
            lock (_requiredNugetPackagesLockHandle)
            {
                // Only the first caller in the process parses. Later components reuse the same
                // list, so deps files that appear afterwards are not read.
                if (_requiredNugetPackages == null)
                {
                    _requiredNugetPackages = new List<UserNugetPackageDependency>();

                    // The query is lazy and runs during AddRange inside the lock. A parse failure
                    // there still leaves the field non-null, so parsing is not retried.
                    var packagesFromDepsFiles =
                        from depsJson in ServiceLocator.Get<IWorkingDirectory>().Value.GetAllFiles("*.deps.json")
                        from package in parsePackageDependenciesFromDepsFile(depsJson)
                        select package;

                    _requiredNugetPackages.AddRange(packagesFromDepsFiles);
                }
            }

            detectedPackages.AddRange(_requiredNugetPackages);

            return detectedPackages.Distinct().ToArray();
        }

        /// <summary>
        /// Keeps each entry of the "libraries" object whose own "type" is "package". Keys have the
        /// form "name/version", so "Newtonsoft.Json/13.0.1" yields that name and version, while
        /// "project" entries are skipped.
        /// </summary>
        private IList<UserNugetPackageDependency> parsePackageDependenciesFromDepsFile(FilePath depsFile)
        {
            var depsFileRoot = JObject.Parse(depsFile.ReadContentAsString(Encoding.UTF8));

            var packageDependencies = new List<UserNugetPackageDependency>();

            var libraries = (JObject)depsFileRoot["libraries"];
            foreach (JProperty prop in libraries.Children())
            {
                // prop.Children().First() is the entry's object value, and the break stops after
                // the first matching "type", so each library is added at most once.
                foreach (JProperty elements in prop.Children().First().Children())
                    if (elements.Name == "type" && elements.Value.ToString() == "package")
                    {
                        var name = prop.Name.ToString();
                        var depString = name.Split('/');
                        var package = UserNugetPackageDependency.GetFromCacheIncludingGlobalCache(depString[0], depString[1]);
                        packageDependencies.Add(package);
                        break;
                    }
            }

            return packageDependencies;
        }

        public void AllProjectsLoaded(BuildEngineId buildEngineId, IDEDescriptor ideDescriptor)
        {
            ensureRequiredPackagesAreInstalled(buildEngineId, ideDescriptor);
        }

        /// <summary>
        /// Asks the SDK about each required package and writes a throwaway project under this
        /// process's workspace that references every missing one. It runs a restore on that project
        /// and then re-checks. Failures are reported as global errors rather than thrown.
        /// </summary>
        private void ensureRequiredPackagesAreInstalled(BuildEngineId buildEngineId, IDEDescriptor ideDescriptor)
        {
            if (_requiredNugetPackages == null)
                return;

            var sdk = ServiceLocator.Get<IDotNetCoreSdk>();

            var packagesToInstall = _requiredNugetPackages.Where(package => !sdk.CheckPackageIsInstalled(package)).ToList();
            if (packagesToInstall.Any())
            {
                var packageReferences = new StringBuilder(@"<Project Sdk=""Microsoft.NET.Sdk"">
  <PropertyGroup>
    <TargetFramework>net6.0</TargetFramework>
  </PropertyGroup>
  <ItemGroup>
");

                foreach (var package in packagesToInstall.Distinct())
                    packageReferences.AppendLine($@"    <PackageReference Include=""{package.PackageName}"" Version=""{package.PackageVersion}"" />");

                packageReferences.Append(@"  </ItemGroup>
</Project>");

                var projectPath = ServiceLocator.Get<IWorkspaceAllocator>().GetWorkspaceBasePathForThisProcess().GetDirectory("PackageRestore").GetFile("restorePackages.csproj");
                projectPath.Directory.EnsureExists();
                projectPath.WriteContent(packageReferences.ToString(), new UTF8Encoding(false));

                try
                {
                    var genericFailureText = @"The following packages do not exist under the Nuget packages folder for the active user profile, yet they have been flagged by NCrunch as potentially needed for normal operation.  NCrunch has attempted to restore these files via an MSBuild restore step, which has either failed or not returned the expected result.  It's possible that these packages may not be needed for building projects or running tests in your environment.  If you experience downstream problems with NCrunch on this solution, it is recommended you restore or download the packages manually.

Note that the restore of packages may fail if NCrunch is being hosted under a windows account that does not have sufficient rights to store files in the Nuget packages directory.";

                    // A reported failure stops here after logging and skips the re-check; the
                    // finally block still deletes the project directory.
                    var result = sdk.RestorePackages(projectPath, buildEngineId, ideDescriptor);
                    if (result.Failed)
                    {
                        ServiceLocator.Get<GlobalErrorManager>().AddError(new GlobalError("Unable to restore required Nuget packages for .NET Core test environment", $"NCrunch was unable to restore Nuget packages required to build a test environment for this solution, due to an error: {result.Message}\r\n\r\n{genericFailureText}" + packagesToInstall.JoinAsStrings("\r\n")));
                        return;
                    }

                    // Re-checks the whole required list, not only the packages picked for install,
                    // so this error covers anything still missing after a restore that reported
                    // success.
                    var stillMissingPackages = _requiredNugetPackages.Where(package => !sdk.CheckPackageIsInstalled(package)).ToList();
                    if (stillMissingPackages.Any())
                        ServiceLocator.Get<GlobalErrorManager>().AddError(new GlobalError("Unable to restore required Nuget packages for .NET Core test environment", $"NCrunch was unable to restore Nuget packages required to build a test environment for this solution, due to an unspecified failure when invoking 'msbuild.exe /t:restore'\r\n\r\n{genericFailureText}{stillMissingPackages.JoinAsStrings("\r\n")}"));
                }
                finally
                {
                    // The recursive delete removes the whole PackageRestore directory, not just
                    // the project file.
                    projectPath.Directory.Delete(true);
                }
            }
        }

        /// <summary>
        /// If the build references include mscorlib, every .dll and .winmd in its folder is
        /// appended. Otherwise the files of every target framework directory are appended. The
        /// original references stay first.
        /// </summary>
        public FilePath[] GetAssemblyReferenceFilePathsForInstrumentation(DirectoryPath[] targetFrameworkDirectories, FilePath[] assemblyReferencesUsedDuringBuild)
        {
            var references = new List<FilePath>(assemblyReferencesUsedDuringBuild);

            var referenceMscorlib = references.FirstOrDefault(f => f.HasSameExtensionlessFileName("mscorlib"));
            if (referenceMscorlib == null)
            {
                foreach (var targetFrameworkDirectory in targetFrameworkDirectories)
                    addImplicitInstrumentationDependencies(references, targetFrameworkDirectory);
            }
            else
                addImplicitInstrumentationDependencies(references, referenceMscorlib.Directory);

            return references.ToArray();
        }

        private void addImplicitInstrumentationDependencies(IList<FilePath> filePaths, DirectoryPath dependencyDirectory)
        {
            foreach (var addedPath in dependencyDirectory.GetFiles("*.dll").Concat(dependencyDirectory.GetFiles("*.winmd")))
            {
                Logger.LogLine(LogVerbosity.Debug, "Adding implicit reference to instrumentation dependency: " + addedPath);
                filePaths.Add(addedPath);
            }
        }

        public IBuildTargetRemover GetBuildTargetRemover(BuildXml buildXml, Dictionary<string, string> globalProperties, ComponentBuildParameters buildParameters, BuildImportInjectionPoint injectionPoint)
        {
            return new DotNetCoreBuildTargetRemover(buildXml, globalProperties, buildParameters.ProjectFilePath.Directory, injectionPoint);
        }

        public EffectiveProcessorArchitecture GetDefaultProcessorArchitectureForRuntimeEnvironment(ProcessorArchitecture buildProcessorArchitecture)
        {
            // X64 is chosen unless the OS is 32-bit or the build asked for X86, so any other build
            // architecture on a 64-bit OS runs as X64.
            if (is64BitOS() && buildProcessorArchitecture != ProcessorArchitecture.X86)
                return EffectiveProcessorArchitecture.X64;
            return EffectiveProcessorArchitecture.X86;
        }

        private bool is64BitOS()
        {
            // An 8-byte pointer means a 64-bit process. A 32-bit process on 64-bit Windows is
            // detected by its Program Files folder containing "(x86)".
            return IntPtr.Size == 8 || DirectoryPath.FromSpecialFolder(Environment.SpecialFolder.ProgramFiles).AbsolutePath.Contains("(x86)");
        }

        /// <summary>
        /// Removes ".Net6" anywhere in the absolute path, not only in the file name, before
        /// swapping the extension for "DotNetCore.dll".
        /// </summary>
        public FilePath GetRuntimeAssemblyPath(FilePath assemblyPath)
        {
            var assemblyPathToChange = assemblyPath;
            if (assemblyPathToChange.ToString().Contains(".Net6"))
                assemblyPathToChange = FilePath.FromAbsoluteOrRelativePath(assemblyPathToChange.AbsolutePath.Replace(".Net6", ""));

            return assemblyPathToChange.ChangeExtension("DotNetCore.dll");
        }

        public void PrepareRuntimeEnvironmentProcessLoadParameters(SnapshotComponent component, ProcessLoadParameters parameters)
        {
            // The component's build output directory becomes the launched process's working
            // directory.
            parameters.WithProcessLoader(new DotNetCoreProcessLoader(component.LocalBuildOutput.BuildOutputDirectory, _targetFrameworkVersion));
        }

        public void ProcessBuildAnalysisResult(LoadTimeQuery query, ComponentBuildAnalysisResult analysisResult, ComponentLoadParameters parameters, string[] importedTargetFiles)
        {
            // Nothing to do here.
        }

        public IPlatformBuildExtender CreateBuildExtender(ProcessorArchitecture buildProcessorArchitecture)
        {
            // The runtime architecture is derived from the build architecture here, so the
            // extender receives only X64 or X86.
            var buildExtender = new DotNetCoreBuildExtender(_targetFramework, _targetFrameworkVersion, GetDefaultProcessorArchitectureForRuntimeEnvironment(buildProcessorArchitecture));
            return buildExtender;
        }

        /// <summary>
        /// Builds the runtime library name from the assembly holding TestCoverageEventListener. A
        /// name without "DotNetCore" gets ".DotNetCore.dll" appended, otherwise just ".dll", so
        /// "X.TestRuntime" becomes "X.TestRuntime.DotNetCore.dll". The file is looked up beside
        /// this class's own assembly.
        /// </summary>
        private FilePath getDotNetCoreRuntimeAssemblyPath()
        {
            var assemblyLocation = typeof(TestCoverageEventListener).Assembly.GetLocationOnDisk();
            var assemblyName = assemblyLocation.GetExtensionlessFileName();
            if(!assemblyName.Contains("DotNetCore"))
                assemblyName += ".DotNetCore.dll";
            else
                assemblyName += ".dll";

            return GetType().Assembly.GetLocationOnDisk().Directory.GetFile(assemblyName);
        }

        /// <summary>
        /// Loads that library as CIL and finds both listener types by ids built from namespace and
        /// type name. If the listener namespace lacks "DotNetCore", ".DotNetCore" is inserted:
        /// "A.B" becomes "A.B.DotNetCore" and "A.B.RuntimeDataInspection" becomes
        /// "A.B.DotNetCore.RuntimeDataInspection". If it already contains "DotNetCore", both names
        /// stay unchanged.
        /// </summary>
        public EventListenerTypes GetEventListenerTypesForInstrumentation(CilContext context)
        {
            var assembly = CilAssembly.Load(getDotNetCoreRuntimeAssemblyPath(), context);

            var runtimeAssemblyDefaultEventListenerNamespace = typeof(TestCoverageEventListener).Namespace;

            var dotNetCoreEventListenerNamespaceTag = ".DotNetCore";
            if(runtimeAssemblyDefaultEventListenerNamespace.Contains("DotNetCore"))
                dotNetCoreEventListenerNamespaceTag = "";

            var runtimeCoverageEventListenerNamespace = runtimeAssemblyDefaultEventListenerNamespace + dotNetCoreEventListenerNamespaceTag;
            var rdiEventListenerNamespace = typeof(RdiEventListener).Namespace.Replace(".RuntimeDataInspection", dotNetCoreEventListenerNamespaceTag + ".RuntimeDataInspection");

            var runtimeCoverageEventListenerTypeId = CilTypeIdGenerator.GenerateTypeId(runtimeCoverageEventListenerNamespace, typeof(TestCoverageEventListener).Name);
            var runtimeRdiEventListenerTypeId = CilTypeIdGenerator.GenerateTypeId(rdiEventListenerNamespace, typeof(RdiEventListener).Name);

            return new EventListenerTypes(
                assembly.GetTypeById(runtimeCoverageEventListenerTypeId),
                assembly.GetTypeById(runtimeRdiEventListenerTypeId))
                ;
        }

        public FilePath GetExplicitAnalyzerDependency()
        {
            return getDotNetCoreRuntimeAssemblyPath();
        }
    }
}

/*
 * Describes the classic .NET Framework platform for building, instrumenting and running tests. The
 * factory first supplies two load-time build queries whose callbacks store the project's
 * TargetFramework and ImplicitFrameworkDefine; CreatePlatformType then turns these into a platform
 * type with its framework version and CPS flag. During load, ProcessBuildAnalysisResult replaces
 * that version using the query's target framework version. It also flags assembly references that
 * the build extensions targets directory can redirect. The framework version and CPS flag then
 * drive target framework naming, runtime reference resolution from NuGet assets, build target
 * removal and process load parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Compiler;
using nCrunch.Compiler.BuildDataExtraction;
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.PlatformTypes;
using nCrunch.Core.ModuleManagement;
using nCrunch.Core.ProcessManagement;
using nCrunch.Core.Utility;
using nCrunch.TestExecution;
using nCrunch.TestExecution.PlatformTypes;
using nCrunch.TestRuntime;
using nCrunch.TestRuntime.RuntimeDataInspection;

namespace nCrunch.Core.PlatformTypes.DotNetClassic
{
    [Serializable]
    public class DotNetClassicPlatformType : ICorePlatformType
    {
        /// <summary>
        /// Shared by all instances in the process. It holds the DLLs beside the first matching
        /// build extensions targets file, compared by file name without extension, and is built
        /// lazily under the lock below.
        /// </summary>
        private static HashSet<FilePath> _redirectableAssemblies;
        private static object _redirectableAssembliesLockHandle = new object();

        public DotNetClassicPlatformType()
        {
        }

        public bool UsesMSTestDeploymentDirectories => true;
        
        public DotNetClassicFrameworkVersion FrameworkVersion { get; set; }

        /// <summary>
        /// Builds a moniker from the enum name. Framework4_7_2 drops 'Framework' to give '4_7_2',
        /// drops underscores to give '472', and becomes 'net472'. Unknown, or any name not starting
        /// with 'Framework', gives an empty moniker.
        /// </summary>
        public ComparableTargetFramework GetComparableTargetFramework()
        {
            var frameworkString = FrameworkVersion.ToString();
            if (frameworkString.StartsWith("Framework"))
            {
                var comparableTargetFramework = "net" + frameworkString.Replace("Framework", string.Empty).Replace("_", string.Empty);
                return new ComparableTargetFramework(comparableTargetFramework);
            }
            return new ComparableTargetFramework(string.Empty);
        }

        public PlatformType PlatformType => PlatformType.DotNetClassic;

        /// <summary>
        /// Set by the factory when the project's ImplicitFrameworkDefine is non-empty. It enables
        /// NuGet asset based reference resolution and selects the .NET Core style build target
        /// remover.
        /// </summary>
        public bool UsesCPSBuildSystem { get; set; }

        /// <summary>
        /// Maps a reference inside a NuGet package directory to the runtime assembly that the
        /// assets file lists for this framework. Projects without CPS or an assets file, and
        /// references outside every package directory, keep the original path.
        /// </summary>
        public FilePath GetRuntimeAssemblyReference(SnapshotComponent component, FilePath reference)
        {
            if (UsesCPSBuildSystem == false || component.ProjectAssetsJson == null)
                return reference;

            foreach (var nugetPackagesDir in component.LoadOutput.NugetPackageDirectories)
            {
                // Package directories that do not contain the reference are skipped, so later
                // package directories are still checked.
                if (!reference.IsContainedInDirectory(nugetPackagesDir))
                    continue;

                // The path below the package directory starts with the package name and version.
                // For example, C:\p\foo\1.2.0\ref\net45\Foo.dll under C:\p leaves
                // 'foo\1.2.0\ref\net45\Foo.dll', so parts[0] is 'foo' and parts[1] is '1.2.0'.
                var parts = reference.AbsolutePath.Substring(nugetPackagesDir.AbsolutePath.Length + 1).Split('\\');
                var packageName = parts[0];
                var version = parts[1];
                
                var runtimeFiles = component.ProjectAssetsJson.FindRuntimeAssemblies(".NETFramework,Version=" + FrameworkVersionResolver.GetFrameworkVersionAsString(FrameworkVersion), packageName, version);
                // The first package directory that yields runtime files ends the search. The
                // candidate whose name matches the reference, ignoring extension, is returned; if
                // none matches, the original reference is returned.
                if (runtimeFiles != null && runtimeFiles.Length > 0)
                    return runtimeFiles.Select(a => nugetPackagesDir.GetFile(packageName + @"\" + version + @"\" + a)).FirstOrDefault(a => a.HasSameExtensionlessFileName(reference)) ?? reference;
            }

            return reference;
        }

        public void CheckPlatformBeforeBuildingRuntimeEnvironment()
        {
        }

        public string GetNuspecVersionString()
        {
            return null;
        }

        public IPlatformBuildExtender CreateBuildExtender(ProcessorArchitecture buildProcessorArchitecture)
        {
            return new DotNetClassicBuildExtender();
        }

        public UserNugetPackageDependency[] GetRequiredPackageDependencies(SnapshotComponent component)
        {
            return new UserNugetPackageDependency[0];
        }
        
        public void AllProjectsLoaded(BuildEngineId buildEngineId, IDEDescriptor ideDescriptor)
        {
        }
        
        public FilePath[] GetAssemblyReferenceFilePathsForInstrumentation(DirectoryPath[] targetFrameworkDirectories, FilePath[] assemblyReferencesUsedDuringBuild)
        {
            return assemblyReferencesUsedDuringBuild;
        }

        /// <summary>
        /// CPS projects get the .NET Core style remover rooted at the project directory, and other
        /// projects get the default remover over the build XML.
        /// </summary>
        public IBuildTargetRemover GetBuildTargetRemover(BuildXml buildXml, Dictionary<string, string> globalProperties, ComponentBuildParameters buildParameters, BuildImportInjectionPoint injectionPoint)
        {
            return UsesCPSBuildSystem
                ? new DotNetCoreBuildTargetRemover(buildXml, globalProperties, buildParameters.ProjectFilePath.Directory, injectionPoint)
                : (IBuildTargetRemover)new DefaultBuildTargetRemover(buildXml);
        }
        
        public EffectiveProcessorArchitecture GetDefaultProcessorArchitectureForRuntimeEnvironment(ProcessorArchitecture buildProcessorArchitecture)
        {
            // Only an X64 build runs tests as X64; any other build architecture falls back to X86.
            switch (buildProcessorArchitecture)
            {
                case ProcessorArchitecture.X64: return EffectiveProcessorArchitecture.X64;
                default: return EffectiveProcessorArchitecture.X86;
            }
        }

        public FilePath GetRuntimeAssemblyPath(FilePath assemblyPath)
        {
            // Strips every '.Net6' occurrence from the path, so 'Runtime.Net6.dll' becomes
            // 'Runtime.dll'. The match is case-sensitive, and other paths come back unchanged.
            if (assemblyPath.ToString().Contains(".Net6"))
                return FilePath.FromAbsoluteOrRelativePath(assemblyPath.AbsolutePath.Replace(".Net6", string.Empty));
            return assemblyPath;
        }
        
        public void PrepareRuntimeEnvironmentProcessLoadParameters(SnapshotComponent component, ProcessLoadParameters parameters)
        {
            parameters.WithFrameworkVersion(FrameworkVersion);
        }

        public void ProcessBuildAnalysisResult(LoadTimeQuery query, ComponentBuildAnalysisResult analysisResult, ComponentLoadParameters parameters, string[] importedTargetFiles)
        {
            // The version must be identified first, because the updated FrameworkVersion is passed
            // into the reference adjustment.
            identifyClassicFrameworkVersion(query, analysisResult);
            adjustSdkReferencesWhereMSBuildExtensionsArePresent(FrameworkVersion, analysisResult.AssemblyReferences, importedTargetFiles);
        }

        /// <summary>
        /// For each imported file ending in Microsoft.NET.Build.Extensions.NETFramework.targets,
        /// compared case-insensitively, a non-SDK reference is flagged as a redirectable framework
        /// reference when its name without extension matches a DLL in the shared set.
        /// </summary>
        private void adjustSdkReferencesWhereMSBuildExtensionsArePresent(DotNetClassicFrameworkVersion frameworkVersion, List<AssemblyReferenceFile> assemblyReferences, string[] importedProjectFilePaths)
        {
            foreach (var file in importedProjectFilePaths)
            {
                if (file.EndsWith("Microsoft.NET.Build.Extensions.NETFramework.targets", StringComparison.InvariantCultureIgnoreCase))
                {
                    // The lock guards the one-time build of the shared set and every read of it
                    // across threads. The set comes from the first matching file's directory and
                    // is reused for all later projects.
                    lock(_redirectableAssembliesLockHandle)
                    {
                        if (_redirectableAssemblies == null)
                            _redirectableAssemblies = FilePath.FromAbsolutePath(file).Directory.GetAllFiles("*.dll").ToHashSet(new FileNameWithoutExtensionComparer());

                        foreach (var reference in assemblyReferences)
                        {
                            if (!reference.IsSDKReference && _redirectableAssemblies.Contains(reference.Path))
                                reference.IsRedirectableFrameworkReference = true;
                        }
                    }
                }
            }
        }
        
        private void identifyClassicFrameworkVersion(LoadTimeQuery query, ComponentBuildAnalysisResult analysisResult)
        {
            // Matches the exact, case-sensitive version string: v3.5 shares Framework2_0, v4.5.3
            // shares Framework4_5_2, and null or any other string gives Unknown.
            var frameworkVersion = query.TargetFrameworkVersion;
            if (frameworkVersion == "v2.0" || frameworkVersion == "v3.5")
                FrameworkVersion = DotNetClassicFrameworkVersion.Framework2_0;

            else if (frameworkVersion == "v4.0")
                FrameworkVersion = DotNetClassicFrameworkVersion.Framework4_0;

            else if (frameworkVersion == "v4.5")
                FrameworkVersion = DotNetClassicFrameworkVersion.Framework4_5;

            else if (frameworkVersion == "v4.5.1")
                FrameworkVersion = DotNetClassicFrameworkVersion.Framework4_5_1;

            else if (frameworkVersion == "v4.5.2" || frameworkVersion == "v4.5.3")
                FrameworkVersion = DotNetClassicFrameworkVersion.Framework4_5_2;

            else if (frameworkVersion == "v4.6")
                FrameworkVersion = DotNetClassicFrameworkVersion.Framework4_6;

            else if (frameworkVersion == "v4.6.1")
                FrameworkVersion = DotNetClassicFrameworkVersion.Framework4_6_1;

            else if (frameworkVersion == "v4.6.2")
                FrameworkVersion = DotNetClassicFrameworkVersion.Framework4_6_2;

            else if (frameworkVersion == "v4.7")
                FrameworkVersion = DotNetClassicFrameworkVersion.Framework4_7;

            else if (frameworkVersion == "v4.7.1")
                FrameworkVersion = DotNetClassicFrameworkVersion.Framework4_7_1;

            else if (frameworkVersion == "v4.7.2")
                FrameworkVersion = DotNetClassicFrameworkVersion.Framework4_7_2;

            else if (frameworkVersion == "v4.8")
                FrameworkVersion = DotNetClassicFrameworkVersion.Framework4_8;

            else if (frameworkVersion == "v4.8.1")
                FrameworkVersion = DotNetClassicFrameworkVersion.Framework4_8_1;

            else
                FrameworkVersion = DotNetClassicFrameworkVersion.Unknown;
        }

        public EventListenerTypes GetEventListenerTypesForInstrumentation(CilContext context)
        {
            // Loads the on-disk assembly that holds TestCoverageEventListener into the CIL
            // context. Both listener types are looked up in that one assembly by ids generated
            // from their namespace and name.
            var runtimeAssembly = CilAssembly.Load(typeof (TestCoverageEventListener).Assembly.GetLocationOnDisk(), context);
            return new EventListenerTypes(
                runtimeAssembly.GetTypeById(CilTypeIdGenerator.GenerateTypeId(typeof (TestCoverageEventListener).Namespace, typeof(TestCoverageEventListener).Name)),
                runtimeAssembly.GetTypeById(CilTypeIdGenerator.GenerateTypeId(typeof (RdiEventListener).Namespace, typeof(RdiEventListener).Name)));
        }

        public FilePath GetExplicitAnalyzerDependency()
        {
            // Returns null when the runtime assembly lies within the directory path built from
            // '%windir%'; otherwise its location is the explicit analyzer dependency.
            if (typeof(TestCoverageEventListener).Assembly.GetLocationOnDisk().IsContainedInDirectory(DirectoryPath.FromAbsolutePath("%windir%")))
                return null;

            return typeof(TestCoverageEventListener).Assembly.GetLocationOnDisk();
        }
    }

    [Serializable]
    public class DotNetClassicPlatformTypeFactory : IPlatformTypeFactory
    {
        /// <summary>
        /// Both fields are filled by the load-time query callbacks, and CreatePlatformType reads
        /// them, so the queries must run first.
        /// </summary>
        private string _targetFramework;
        private string _implicitFrameworkDefine;

        /// <summary>
        /// This factory accepts every project it is asked about.
        /// </summary>
        public bool CheckIfApplies()
        {
            return true;
        }

        public IBuildPlatformType CreatePlatformType()
        {
            // A null or empty ImplicitFrameworkDefine marks a non-CPS project, and the framework
            // version is parsed from the TargetFramework string.
            return new DotNetClassicPlatformType { FrameworkVersion = FrameworkVersionResolver.GetClassicFrameworkVersionFromTargetFrameworkString(_targetFramework), UsesCPSBuildSystem = !_implicitFrameworkDefine.IsEmptyOrNull()};
        }

        public IList<IBuildQueryElement> GetLoadTimeQueryElements()
        {
            // Each callback writes its evaluated property value into this factory's own field,
            // which is where CreatePlatformType later finds it.
            return new IBuildQueryElement[]
            {
                new ScalarQueryElement(result => { _targetFramework = result; }, "TargetFramework" ),
                new ScalarQueryElement(result => { _implicitFrameworkDefine = result; }, "ImplicitFrameworkDefine" )
            };
        }
    }
}

/*
 * Describes the .NET Framework platform for a snapshot component. FrameworkVersion is set by the
 * factory from the TargetFramework property, or recomputed by ProcessBuildAnalysisResult from the
 * load-time TargetFrameworkVersion. It then feeds process load parameters, the comparable target
 * framework and NuGet runtime asset lookups. UsesCPSBuildSystem turns on SDK-style handling for
 * asset resolution and build target removal. References that an imported MSBuild Framework
 * extensions targets file can replace are flagged using a static set shared by all instances under
 * a lock. Instrumentation listeners come from the Framework counterpart of the .NET Core runtime
 * assembly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Compiler;
using nCrunch.Compiler.BuildDataExtraction;
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.PlatformTypes;
using nCrunch.Core.ProcessManagement;
using nCrunch.TestExecution;
using nCrunch.TestRuntime.DotNetCore;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection;
using CilAssembly = nCrunch.Compiler.Cil.CilAssembly;

namespace nCrunch.Core.PlatformTypes.DotNetClassic
{
    [Serializable]
    public class DotNetClassicPlatformType : ICorePlatformType
    {
        public bool UsesMSTestDeploymentDirectories => true;

        public DotNetClassicFrameworkVersion FrameworkVersion { get; set; }

        /// <summary>
        /// Maps the enum name to a short moniker: Framework_4_7_2 becomes "net_4_7_2" and then
        /// "net472". DotNetCore, or any name not starting with "Framework", yields an empty
        /// moniker.
        /// </summary>
        public ComparableTargetFramework GetComparableTargetFramework()
        {
            var version = FrameworkVersion.ToString();
            if ( version.StartsWith( "Framework" ) )
                return new ComparableTargetFramework( version.Replace( "Framework", "net" ).Replace( "_", "" ) );
            else
                return new ComparableTargetFramework( string.Empty );
        }

        public PlatformType PlatformType => PlatformType.AnyCpu;

        public bool UsesCPSBuildSystem { get; set; }

        /// <summary>
        /// Redirects a NuGet package reference to the runtime asset that the component's
        /// ProjectAssetsJson lists for this framework. For package folder C:\pkgs and reference
        /// C:\pkgs\foo\1.2.0\lib\net45\Foo.dll, the parts give package "foo" and version "1.2.0",
        /// and the candidate whose name without extension is Foo wins. Non-CPS projects, or ones
        /// without assets data, keep the original reference.
        /// </summary>
        public FilePath GetRuntimeAssemblyReference( SnapshotComponent component, FilePath reference )
        {
            if ( !UsesCPSBuildSystem || component.ProjectAssetsJson == null )
                return reference;

            foreach ( var nugetPackagesDir in component.LoadOutput.NugetPackageDirectories )
            {
                // Package directories that do not contain the reference are skipped, so later
                // package directories are still consulted for it.
                if ( !reference.IsContainedInDirectory( nugetPackagesDir ) )
                    continue;

                // The +1 skips the separator after the package folder. Both slash kinds are split,
                // so the first two segments are the package name and the version.
                var packagePathParts = reference.AbsolutePath.Substring( nugetPackagesDir.AbsolutePath.Length + 1 ).Split( '\\', '/' );

                var packageName = packagePathParts[ 0 ];
                var version = packagePathParts[ 1 ];

                var libraries = component.ProjectAssetsJson.FindRuntimeAssemblies( ".NETFramework,Version=" + FrameworkVersionResolver.GetFrameworkVersionAsString( FrameworkVersion ), packageName, version );
                // The first package folder that has any assets for this package decides the
                // result, without consulting later folders. The result is a candidate with a
                // matching file name, or otherwise the unchanged reference.
                if ( libraries != null && libraries.Length != 0 )
                    return libraries.Select( a => nugetPackagesDir.GetFile( packageName + "\\" + version + "\\" + a ) ).FirstOrDefault( a => a.HasSameExtensionlessFileName( reference ) ) ?? reference;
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

        public IPlatformBuildExtender CreateBuildExtender( ProcessorArchitecture buildProcessorArchitecture )
        {
            return new DotNetClassicBuildExtender();
        }

        public UserNugetPackageDependency[] GetRequiredPackageDependencies( SnapshotComponent component )
        {
            return new UserNugetPackageDependency[ 0 ];
        }

        public void AllProjectsLoaded( BuildEngineId buildEngineId, IDEDescriptor ideDescriptor )
        {
        }

        /// <summary>
        /// Returns the build-time references unchanged; the target framework directories are not
        /// consulted.
        /// </summary>
        public FilePath[] GetAssemblyReferenceFilePathsForInstrumentation( DirectoryPath[] targetFrameworkDirectories, FilePath[] assemblyReferencesUsedDuringBuild )
        {
            return assemblyReferencesUsedDuringBuild;
        }

        public IBuildTargetRemover GetBuildTargetRemover( BuildXml buildXml, Dictionary<string, string> globalProperties, ComponentBuildParameters buildParameters, BuildImportInjectionPoint injectionPoint )
        {
            // SDK-style projects get the .NET Core remover, rooted at the project's directory;
            // others use the default remover over the same build XML.
            if ( UsesCPSBuildSystem )
                return new DotNetCoreBuildTargetRemover( buildXml, globalProperties, buildParameters.ProjectFilePath.Directory, injectionPoint );

            return new DefaultBuildTargetRemover( buildXml );
        }

        public EffectiveProcessorArchitecture GetDefaultProcessorArchitectureForRuntimeEnvironment( ProcessorArchitecture buildProcessorArchitecture )
        {
            // Only AnyCPU32BitPreferred maps to x86; every other build architecture maps to
            // AnyCPU.
            switch ( buildProcessorArchitecture )
            {
                case ProcessorArchitecture.AnyCPU32BitPreferred:
                    return EffectiveProcessorArchitecture.x86;
                default:
                    return EffectiveProcessorArchitecture.AnyCPU;
            }
        }

        private static object _redirectableAssembliesLockHandle = new object();

        /// <summary>
        /// Built once, from the directory of the first Framework extensions targets file seen by
        /// any instance, and then reused. A later targets file in another directory does not
        /// rebuild it.
        /// </summary>
        private static HashSet<FilePath> _redirectableAssemblies;

        /// <summary>
        /// Normalize any references that have been remapped to MSBuild extension versions. Unfortunately this change
        /// means that we cannot pre-JIT or host in AppDomains because we don't have access to the correct dependency
        /// file and there is no build output from which we can locate the correct compile-time locations.
        /// </summary>
        public FilePath GetRuntimeAssemblyPath( FilePath assemblyPath )
        {
            // For example, ...\Foo.Net6.dll becomes ...\Foo.dll; every occurrence of ".Net6" in
            // the absolute path is removed.
            if ( assemblyPath.ToString().Contains( ".Net6" ) )
            {
                return FilePath.FromAbsoluteOrRelativePath( assemblyPath.AbsolutePath.Replace( ".Net6", "" ) );
            }

            return assemblyPath;
        }

        public void PrepareRuntimeEnvironmentProcessLoadParameters( SnapshotComponent component, ProcessLoadParameters parameters )
        {
            parameters.WithFrameworkVersion( FrameworkVersion );
        }

        public void ProcessBuildAnalysisResult( LoadTimeQuery query, ComponentBuildAnalysisResult analysisResult, ComponentLoadParameters parameters, string[] importedTargetFiles )
        {
            // The version is identified first, so any earlier FrameworkVersion value, such as one
            // set by the factory, is overwritten.
            identifyClassicFrameworkVersion( query, analysisResult );

            adjustSdkReferencesWhereMSBuildExtensionsArePresent( FrameworkVersion, analysisResult.AssemblyReferences, importedTargetFiles );
        }

        private void adjustSdkReferencesWhereMSBuildExtensionsArePresent( DotNetClassicFrameworkVersion frameworkVersion, List<AssemblyReferenceFile> assemblyReferences, string[] importedProjectFilePaths )
        {
            foreach ( var importedProjectFilePath in importedProjectFilePaths )
            {
                // Matched case-insensitively on the end of the imported path. Flags are only ever
                // set, never cleared, so repeated matches give the same result.
                if ( importedProjectFilePath.EndsWith( "Microsoft.NET.Build.Extensions.NETFramework.targets", StringComparison.InvariantCultureIgnoreCase ) )
                {
                    lock ( _redirectableAssembliesLockHandle )
                    {
                        if ( _redirectableAssemblies == null )
                        {
                            // The set compares by file name without extension, so a reference to
                            // ...\Foo.dll matches any Foo.dll beside the targets file.
                            _redirectableAssemblies = FilePath.FromAbsolutePath( importedProjectFilePath ).Directory.GetAllFiles( "*.dll" ).ToHashSet( new FileNameWithoutExtensionComparer() );
                        }

                        foreach ( var assemblyReference in assemblyReferences )
                        {
                            // SDK references are left alone; only other references whose name
                            // appears in the set are marked redirectable.
                            if ( !assemblyReference.IsSDKReference && _redirectableAssemblies.Contains( assemblyReference.Path ) )
                            {
                                assemblyReference.IsRedirectableFrameworkReference = true;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses exact, case-sensitive matches on the "vX.Y" string; v3.5 shares Framework_2_0 and
        /// v4.5.3 shares Framework_4_5_2. Anything else, including null, empty or "V4.8", falls
        /// back to DotNetCore.
        /// </summary>
        private void identifyClassicFrameworkVersion( LoadTimeQuery query, ComponentBuildAnalysisResult analysisResult )
        {
            var version = query.TargetFrameworkVersion;

            if ( version == "v2.0" || version == "v3.5" )
                FrameworkVersion = DotNetClassicFrameworkVersion.Framework_2_0;
            else if ( version == "v4.0" )
                FrameworkVersion = DotNetClassicFrameworkVersion.Framework_4_0;
            else if ( version == "v4.5" )
                FrameworkVersion = DotNetClassicFrameworkVersion.Framework_4_5;
            else if ( version == "v4.5.1" )
                FrameworkVersion = DotNetClassicFrameworkVersion.Framework_4_5_1;
            else if ( version == "v4.5.2" || version == "v4.5.3" )
                FrameworkVersion = DotNetClassicFrameworkVersion.Framework_4_5_2;
            else if ( version == "v4.6" )
                FrameworkVersion = DotNetClassicFrameworkVersion.Framework_4_6;
            else if ( version == "v4.6.1" )
                FrameworkVersion = DotNetClassicFrameworkVersion.Framework_4_6_1;
            else if ( version == "v4.6.2" )
                FrameworkVersion = DotNetClassicFrameworkVersion.Framework_4_6_2;
            else if ( version == "v4.7" )
                FrameworkVersion = DotNetClassicFrameworkVersion.Framework_4_7;
            else if ( version == "v4.7.1" )
                FrameworkVersion = DotNetClassicFrameworkVersion.Framework_4_7_1;
            else if ( version == "v4.7.2" )
                FrameworkVersion = DotNetClassicFrameworkVersion.Framework_4_7_2;
            else if ( version == "v4.8" )
                FrameworkVersion = DotNetClassicFrameworkVersion.Framework_4_8;
            else if ( version == "v4.8.1" )
                FrameworkVersion = DotNetClassicFrameworkVersion.Framework_4_8_1;
            else
                FrameworkVersion = DotNetClassicFrameworkVersion.DotNetCore;
        }

        /// <summary>
        /// The listener types are taken from the .NET Framework counterpart of the runtime
        /// assembly, found by removing ".DotNetCore" from its file name, so X.DotNetCore.dll in the
        /// same directory becomes X.dll. That assembly is loaded into the given CIL context. Each
        /// type is then found by an id built from the listener's namespace, also stripped of
        /// ".DotNetCore", and its unchanged type name.
        /// </summary>
        public EventListenerTypes GetEventListenerTypesForInstrumentation( CilContext context )
        {
            var assemblyPath = ReflectionExtensions.GetLocationOnDisk( typeof(TestCoverageEventListener).Assembly, true );
            assemblyPath = assemblyPath.Directory.GetFile( assemblyPath.GetFileName().Replace( ".DotNetCore", "" ) );
            var listenerAssembly = CilAssembly.Load( assemblyPath, context );

            return new EventListenerTypes( listenerAssembly.GetTypeById( CilTypeIdGenerator.GenerateTypeId( typeof(TestCoverageEventListener).Namespace.Replace( ".DotNetCore", "" ), typeof(TestCoverageEventListener).Name ) ),
                listenerAssembly.GetTypeById( CilTypeIdGenerator.GenerateTypeId( typeof(RdiEventListener).Namespace.Replace( ".DotNetCore", "" ), typeof(RdiEventListener).Name ) ) );
        }

        /// <summary>
        /// Yields null when the runtime assembly lies within the %windir% directory path, and
        /// otherwise that assembly's location.
        /// </summary>
        public FilePath GetExplicitAnalyzerDependency()
        {
            if ( ReflectionExtensions.GetLocationOnDisk( typeof(TestCoverageEventListener).Assembly, true ).IsContainedInDirectory( DirectoryPath.FromAbsolutePath( "%windir%" ) ) )
                return null;

            return ReflectionExtensions.GetLocationOnDisk( typeof(TestCoverageEventListener).Assembly, true );
        }
    }
}

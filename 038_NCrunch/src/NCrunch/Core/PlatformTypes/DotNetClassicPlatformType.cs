/*
 * Describes the classic .NET Framework platform to the build and execution pipeline, mostly with
 * pass-through or empty answers. It holds a framework version and a flag for the CPS build system.
 * The factory sets both values, ProcessBuildAnalysisResult can overwrite the version, and
 * ProcessComponentAfterLoad fills it from the build XML's tools version only while it is still
 * Unknown. The CPS flag decides whether runtime references are redirected into NuGet package
 * folders and which build target remover is used.
 */
using System;
using System.Linq;
using nCrunch.Common;
using static aq;
using nCrunch.Common.IO;
using nCrunch.Compiler;
using nCrunch.Compiler.CecilReflection;
using nCrunch.Compiler.PlatformTypes;
using nCrunch.Compiler.StaticManipulation;
using nCrunch.Core.ProcessManagement;
using nCrunch.TestExecution;
using nCrunch.TestExecution.PlatformTypes;

namespace nCrunch.Core.PlatformTypes
{
	[Serializable]
	public class DotNetClassicPlatformType : ICorePlatformType, IBuildPlatformType, IExecutionPlatformType
	{
		private DotNetClassicFrameworkVersion _frameworkVersion;
		private bool _usesCPS;

		public bool UsesMSTestDeploymentDirectories
		{
			get
			{ 
				return true;
			}
		}

		public DotNetClassicFrameworkVersion FrameworkVersion
		{
			get
			{ 
				return _frameworkVersion;
			}

			set
			{
				_frameworkVersion = value;
			}
		}

		/// <summary>
		/// Only version names that start with a given prefix give a non-empty framework: the prefix
		/// is replaced and another piece removed. Every other name, including Unknown, gives an
		/// empty framework.
		/// </summary>
		public ComparableTargetFramework GetComparableTargetFramework()
		{
			string frameworkVersionString = FrameworkVersion.ToString();

			if( frameworkVersionString.StartsWith( nr( 336049349 ) ) )
				return new ComparableTargetFramework( frameworkVersionString.Replace( nr( 336049349 ), nr( 336060994 ) ).Replace( nr( 336049333 ), String.Empty ) );

			return new ComparableTargetFramework( String.Empty );
		}

		public PlatformType PlatformType
		{
			get
			{ 
				return PlatformType.DotNetClassic;
			}
		}

		public bool UsesCPSBuildSystem
		{
			get
			{ 
				return _usesCPS;
			}
			set
			{
				_usesCPS = value;
			}
		}

		/// <summary>
		/// Applies only to CPS projects with project assets data. A reference inside a NuGet
		/// package directory takes its package name and version from the first two folders below
		/// that directory; for example, packages\foo\1.2.0\lib\x.dll gives foo and 1.2.0. The first
		/// listed runtime assembly that exists replaces the reference; otherwise the original is
		/// returned.
		/// </summary>
		public FilePath GetRuntimeAssemblyReference( SnapshotComponent component, FilePath reference )
		{
			if( !UsesCPSBuildSystem || component.ProjectAssetsJson == null )
				return reference;

			foreach( DirectoryPath directory in component.LoadOutput.NugetPackageDirectories )
			{
				// Package directories that do not contain the reference are skipped.
				if( !reference.IsContainedInDirectory(directory) )
					continue;

				// The +1 skips the separator after the directory path. A file lying directly in
				// the package directory yields one component, and index 1 then throws.
				var pathComponents = reference.AbsolutePath.Substring(directory.AbsolutePath.Length+1).Split('\\');
				var name = pathComponents[0];
				var version = pathComponents[1];

				string[] assemblies = component.ProjectAssetsJson.FindRuntimeAssemblies( nr( 336049341 ) + Core.FrameworkVersionResolver.GetFrameworkVersionAsString( this.FrameworkVersion ), name, version );

				if( assemblies != null && assemblies.Length > 0 )
					return assemblies.Select( a => new FilePath( directory, a.Replace( nr( 336062442 ), nr( 336067423 ) ) ) ).FirstOrDefault( f => f.Exists() ) ?? reference;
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

		public IPlatformBuildExtender CreateBuildExtender()
		{
			return null;
		}

		public UserNugetPackageDependency[] GetRequiredPackageDependencies( SnapshotComponent component )
		{
			return new UserNugetPackageDependency[] { };
		}

		public void AllProjectsLoaded( VisualStudioVersion vsVersion )
		{
		}

		public FilePath[] GetAssemblyReferenceFilePathsForInstrumentation( ComponentBuildParameters buildParameters, DirectoryPath[] targetFrameworkDirectories, FilePath[] assemblyReferencesUsedDuringBuild )
		{
			return assemblyReferencesUsedDuringBuild;
		}

		/// <summary>
		/// CPS projects need the remover that also takes the global properties, the project
		/// directory and the custom targets path. Other projects use the default remover on the
		/// build XML alone.
		/// </summary>
		public IBuildTargetRemover GetBuildTargetRemover( BuildXml buildXml, System.Collections.Generic.Dictionary<string, string> globalProperties, ComponentBuildParameters buildParameters )
		{
			if( UsesCPSBuildSystem )
				return new DotNetCoreBuildTargetRemover( buildXml, globalProperties, buildParameters.ProjectFilePath.Directory, buildParameters.CustomAfterMicrosoftCommonTargets );

			return new DefaultBuildTargetRemover( buildXml );
		}

		/// <summary>
		/// The architecture is the one MSBuild reported when the component was loaded.
		/// </summary>
		public ProcessorArchitecture GetDefaultProcessorArchitectureForRuntimeEnvironment( SnapshotComponent component )
		{
			return component.LoadOutput.MSBuildProcessorArchitecture;
		}

		public IInstrumentationImportMethodSet GetInstrumentationMethodsForFramework( CustomCecilAssemblyResolver resolver, Mono.Cecil.AssemblyDefinition assembly )
		{
			return new DynamicInstrumentationImportMethodSet( assembly.MainModule );
		}

		public FilePath GetRuntimeAssemblyPath( FilePath assemblyPath )
		{
			return assemblyPath;
		}

		public void PrepareRuntimeEnvironmentProcessLoadParameters( SnapshotComponent component, ProcessLoadParameters parameters )
		{
			parameters = parameters.WithFrameworkVersion( _frameworkVersion );
		}

		public void ProcessBuildAnalysisResult( LoadTimeQuery query, ComponentBuildAnalysisResult analysisResult, ComponentLoadParameters parameters )
		{
			ResolveTargetFrameworkVersion( query, analysisResult );
		}

		/// <summary>
		/// Only an Unknown version is filled in, so a version already resolved from the factory or
		/// the load query is kept.
		/// </summary>
		public void ProcessComponentAfterLoad( SnapshotComponent component, ComponentLoader.ParsedBuildXml buildXml )
		{
			if( FrameworkVersion == DotNetClassicFrameworkVersion.Unknown )
				FrameworkVersion = buildXml.ToolsVersion;
		}

		/// <summary>
		/// Maps known target framework strings to versions, with two strings each for V2_0 and
		/// V4_5_1. An unmatched string, null included, resets the version to Unknown, which
		/// ProcessComponentAfterLoad can later replace with the tools version.
		/// </summary>
		private void ResolveTargetFrameworkVersion( LoadTimeQuery query, ComponentBuildAnalysisResult analysisResult )
		{
			string target = query.TargetFrameworkVersion;

			if( target == nr( 336049306 ) || target == nr( 336062616 ) )
				FrameworkVersion = DotNetClassicFrameworkVersion.V2_0;
			else if( target == nr( 336062595 ) )
				FrameworkVersion = DotNetClassicFrameworkVersion.V3_5;
			else if( target == nr( 336062606 ) )
				FrameworkVersion = DotNetClassicFrameworkVersion.V4_0;
			else if( target == nr( 336062585 ) )
				FrameworkVersion = DotNetClassicFrameworkVersion.V4_5;
			else if( target == nr( 336062566 ) || target == nr( 336049285 ) )
				FrameworkVersion = DotNetClassicFrameworkVersion.V4_5_1;
			else if( target == nr( 336062547 ) )
				FrameworkVersion = DotNetClassicFrameworkVersion.V4_5_3;
			else if( target == nr( 336062558 ) )
				FrameworkVersion = DotNetClassicFrameworkVersion.V4_6;
			else if( target == nr( 336062539 ) )
				FrameworkVersion = DotNetClassicFrameworkVersion.V4_6_1;
			else if( target == nr( 336062520 ) )
				FrameworkVersion = DotNetClassicFrameworkVersion.V4_6_2;
			else if( target == nr( 336062499 ) )
				FrameworkVersion = DotNetClassicFrameworkVersion.V4_7;
			else if( target == nr( 336062480 ) )
				FrameworkVersion = DotNetClassicFrameworkVersion.V4_7_1;
			else
				FrameworkVersion = DotNetClassicFrameworkVersion.Unknown;
		}
	}
}

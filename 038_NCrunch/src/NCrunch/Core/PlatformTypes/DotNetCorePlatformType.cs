/*
 * Supplies the .NET Core behaviour for building, instrumenting and running one project's target
 * framework. The constructor turns the target framework string into a version object, which the
 * platform check, the process loader and the build extender all read. Required NuGet packages come
 * from two sources: dotnet3 folders under each component's package directories, and a process-wide
 * list read once from JSON definition files in the working directory. After all projects load,
 * packages from that shared list that are not yet available are restored through a temporary
 * project file. Restore failures are recorded as global errors rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Mono.Cecil;
using Newtonsoft.Json.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Compiler;
using nCrunch.Compiler.BuildDataExtraction;
using nCrunch.Compiler.CecilReflection;
using nCrunch.Compiler.PlatformTypes;
using nCrunch.Compiler.StaticManipulation;
using nCrunch.Core.GlobalErrorHandling;
using nCrunch.Core.ProcessManagement;
using nCrunch.Core.Settings;
using nCrunch.Core.WorkspaceManagement;
using nCrunch.TaskRunner;
using nCrunch.TaskRunner.Ipc;
using nCrunch.TestExecution;
using nCrunch.TestExecution.PlatformTypes;
using nCrunch.TestRuntime;

namespace nCrunch.Core.PlatformTypes
{
	[Serializable]
	public class DotNetCorePlatformType : ICorePlatformType
	{
		/// <summary>
		/// Shared by every instance in the process. It stays null until the first
		/// GetRequiredPackageDependencies call fills it, and TryRestorePackages does nothing while
		/// it is null.
		/// </summary>
		private static List<UserNugetPackageDependency> _requiredNugetPackages = null;
		private static object _requiredNugetPackagesLockHandle = new object();

		public bool UsesMSTestDeploymentDirectories
		{
			get { return false; }
		}

		public DotNetCoreFrameworkVersion _targetFrameworkVersion;
		private string _targetFramework;

		public DotNetCorePlatformType(string targetFramework)
		{
			_targetFramework = targetFramework;
			_targetFrameworkVersion = new DotNetCoreFrameworkVersion(targetFramework);
		}

		public PlatformType PlatformType
		{
			get { return PlatformType.DotNetCore; }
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
			// The factory also accepts netstandard targets, so this is where frameworks the
			// version object does not class as .NET Core apps are turned away, as a UserException.
			if (!_targetFrameworkVersion.IsNetCoreApp)
				throw new UserException("The current platform is only compatible with .NET Core 3.0 and above.");
		}

		public string GetNuspecVersionString()
		{
			return _targetFrameworkVersion.GetNuspecVersionString();
		}

		/// <summary>
		/// Merges the component's own dotnet3 package folders with the process-wide JSON list and
		/// returns each dependency once. Each subfolder of dotnet3 becomes package "dotnet3" with
		/// the subfolder name as its version, so dotnet3/x gives dotnet3 version x.
		/// </summary>
		public UserNugetPackageDependency[] GetRequiredPackageDependencies(SnapshotComponent component)
		{
			const string DotNet3PackageDirectoryName = "dotnet3";
			var packageDependencies = new List<UserNugetPackageDependency>();

			var nugetDirectories = component.LoadOutput.NugetPackageDirectories;

			foreach (var nugetDirectory in nugetDirectories)
			{
				var dotnet3Directory = nugetDirectory.GetDirectory(DotNet3PackageDirectoryName);
				if (!dotnet3Directory.Exists())
					continue;

				foreach (var dotnet3 in dotnet3Directory.GetDirectories())
				{
					var packageDependency = UserNugetPackageDependency.GetFromCache(DotNet3PackageDirectoryName, dotnet3.GetName());
					packageDependencies.Add(packageDependency);
				}
			}

			// The lock makes concurrent first calls read the JSON files only once. Later calls
			// reuse the cached list, so definition files added afterwards are not read again in
			// this process.
			lock (_requiredNugetPackagesLockHandle)
			{
				if (_requiredNugetPackages == null)
				{
					_requiredNugetPackages = new List<UserNugetPackageDependency>();

					var allRequiredPackagesDefinitionFiles = ServiceLocator.Get<IWorkingDirectory>().Value.GetAllFiles("*.nCrunch.PackageDependencies.json");

					foreach (var packageDefinitionFile in allRequiredPackagesDefinitionFiles)
						_requiredNugetPackages.AddRange(ReadPackageDependenciesFromJsonFile(packageDefinitionFile));
				}
			}

			packageDependencies.AddRange(_requiredNugetPackages);
			// Distinct removes repeats under the dependency type's equality, such as a package
			// listed both in a dotnet3 folder and in a JSON file.
			return packageDependencies.Distinct().ToArray();
		}

		/// <summary>
		/// Expects a top-level "packages" object whose property names have the form "id/version".
		/// An entry counts only if the first token inside it holds a "target" property equal to
		/// ".NETCoreApp". For example, "Foo/1.2.3" with that target yields package Foo version
		/// 1.2.3, and the same entry with any other target is skipped.
		/// </summary>
		private IList<UserNugetPackageDependency> ReadPackageDependenciesFromJsonFile(FilePath file)
		{
			var js = (JObject)JObject.Parse(file.ReadContentAsString())["packages"];
			var packageDependencies = new List<UserNugetPackageDependency>();

			foreach (JProperty child in js.Children())
				foreach (JProperty package in child.Children().First().Children())
				{
					if (package.Name != "target")
						continue;

					if (package.Value.ToString() != ".NETCoreApp")
						continue;

					var packageIdVersion = child.Name.ToString().Split('/');
					var packageDependency = UserNugetPackageDependency.GetFromCache(packageIdVersion[0], packageIdVersion[1]);
					packageDependencies.Add(packageDependency);
					// Stops scanning this entry once it is added, so each package entry gives at
					// most one dependency.
					break;
				}

			return packageDependencies;
		}

		/// <summary>
		/// Runs the shared package restore after project loading and relies on
		/// GetRequiredPackageDependencies having already filled the shared list.
		/// </summary>
		public void AllProjectsLoaded(VisualStudioVersion vsVersion)
		{
			TryRestorePackages(vsVersion);
		}

		private void TryRestorePackages(VisualStudioVersion vsVersion)
		{
			if (_requiredNugetPackages == null)
				return;

			var dotNetCoreSdk = ServiceLocator.Get<IDotNetCoreSdk>();

			// Only packages not yet available locally are restored. If all are present, no project
			// file is written.
			var packagesNotYetRestored = _requiredNugetPackages.Where(x => !x.IsAvailable()).ToList();

			if (packagesNotYetRestored.Any())
			{
				// Builds a minimal MSBuild project whose only content is one PackageReference per
				// missing package, so restoring it fetches exactly those packages.
				var restoreArgumentsBuilder = new StringBuilder(@"<Project ToolsVersion=""15.0"" DefaultTargets=""Build"" xmlns=""http://schemas.microsoft.com/developer/msbuild/2003"">
	<ItemGroup>");

				foreach (var package in packagesNotYetRestored)
					restoreArgumentsBuilder.AppendLine(@"		<PackageReference Include=""" + package.PackageName + @""" Version=""" + package.PackageVersion + @"""/>");

				restoreArgumentsBuilder.Append(@"	</ItemGroup>
</Project>");

				var workspaceAllocator = ServiceLocator.Get<IWorkspaceAllocator>();
				// The project file goes in its own folder under this process's workspace base
				// path.
				var directory = workspaceAllocator.GetWorkspaceBasePathForThisProcess().GetDirectory("nCrunch-cache-restore");
				var restoreFile = directory.GetFile("restore.csproj");
				
				restoreFile.Directory.EnsureExists();
				restoreFile.WriteContent(restoreArgumentsBuilder.ToString());

				try
				{
					var errorMessage = dotNetCoreSdk.TryRestoreReturningFailure(restoreFile, vsVersion);

					// A non-null message means the restore itself failed. The error is recorded
					// and the method returns, and the finally block still deletes the folder.
					if (errorMessage != null)
					{
						ServiceLocator.Get<GlobalErrorManager>().AddError(new GlobalError("Restoring missing packages", "Failed to pre-restore required packages (" + errorMessage + "), fall back to in-process execution will be forced. You may be requested to accept package licensing terms during the initial in-process execution.\r\nRequired packages: " + packagesNotYetRestored.JoinAsStrings(", ")));
						return;
					}

					// After a successful restore, availability is checked again, and any package
					// still missing is reported under the same error title.
					var packagesStillNotRestored = _requiredNugetPackages.Where(x => !x.IsAvailable())
						.ToList();

					if (packagesStillNotRestored.Any())
					{
						ServiceLocator.Get<GlobalErrorManager>().AddError(new GlobalError("Restoring missing packages", "Failed to pre-restore required packages, fall back to in-process execution will be forced.\r\nRequired packages: " + packagesStillNotRestored.JoinAsStrings(", ")));
					}
				}
				finally
				{
					// Removes the whole temporary restore folder on every exit from the try,
					// including after an error.
					restoreFile.Directory.Delete(true, 50);
				}
			}
		}

		public FilePath[] GetAssemblyReferenceFilePathsForInstrumentation(ComponentBuildParameters buildParameters, DirectoryPath[] targetFrameworkDirectories, FilePath[] assemblyReferencesUsedDuringBuild)
		{
			var referenceFiles = new List<FilePath>(assemblyReferencesUsedDuringBuild);

			// Searches the build references for a file named Microsoft.NETCore.App in any letter
			// case, ignoring its extension. If one is found, its directory is taken as the runtime
			// folder.
			var netCoreAppFile = referenceFiles.FirstOrDefault(x => x.GetExtensionlessFileName().Equals("Microsoft.NETCore.App", StringComparison.InvariantCultureIgnoreCase));
			if (netCoreAppFile == null)
			{
				// Without that reference, every exe and dll in each target framework directory is
				// added instead.
				foreach (var netCoreAppDirectory in targetFrameworkDirectories)
					AddRuntimeAssemblyPaths(referenceFiles, netCoreAppDirectory);
			}
			else
				AddRuntimeAssemblyPaths(referenceFiles, netCoreAppFile.Directory);

			return referenceFiles.ToArray();
		}

		private void AddRuntimeAssemblyPaths(IList<FilePath> referenceFiles, DirectoryPath netCoreAppDirectory)
		{
			foreach (var path in netCoreAppDirectory.GetFiles("*.exe").Concat(netCoreAppDirectory.GetFiles("*.dll")))
			{
				ServiceLocator.Get<ILogger>().LogLine(LogVerbosity.Minimal, "Referencing assembly from .NET Core installation " + path);
				referenceFiles.Add(path);
			}
		}

		public IBuildTargetRemover GetBuildTargetRemover(BuildXml buildXml, Dictionary<string, string> globalProperties, ComponentBuildParameters buildParameters)
		{
			return new DotNetCoreBuildTargetRemover(buildXml, globalProperties, buildParameters.ProjectFilePath.Directory, buildParameters.CustomAfterMicrosoftCommonTargets);
		}

		public ProcessorArchitecture GetDefaultProcessorArchitectureForRuntimeEnvironment(SnapshotComponent component)
		{
			if (Is64BitOperatingSystem())
				return ProcessorArchitecture.x64;

			return ProcessorArchitecture.x86;
		}

		private bool Is64BitOperatingSystem()
		{
			// True in a 64-bit process. It is also true in a 32-bit process whose Program Files
			// path contains " (x86)", which is what Windows gives 32-bit processes on a 64-bit
			// system.
			return IntPtr.Size == 8 || DirectoryPath.FromSpecialFolder(System.Environment.SpecialFolder.ProgramFiles).AbsolutePath.Contains(" (x86)");
		}

		public IInstrumentationImportMethodSet GetInstrumentationMethodsForFramework(CustomCecilAssemblyResolver resolver, AssemblyDefinition assembly)
		{
			// Registers with the resolver the .dll of the assembly holding
			// TestCoverageEventListener, found beside this assembly, so the instrumentation
			// methods can be resolved before the method set is built.
			resolver.EnsureKnownAssemblyPathExists(GetType().Assembly.GetLocationOnDisk().Directory.GetFile(typeof(TestCoverageEventListener).Assembly.GetLocationOnDisk().GetExtensionlessFileName() + ".dll"));

			return new StaticInstrumentationImportMethodSet(resolver, assembly.MainModule);
		}

		public FilePath GetRuntimeAssemblyPath(FilePath assemblyPath)
		{
			// For example, Tests.exe maps to Tests.dll, and a path already ending in .dll is
			// unchanged.
			return assemblyPath.ChangeExtension("dll");
		}

		public void PrepareRuntimeEnvironmentProcessLoadParameters(SnapshotComponent component, ProcessLoadParameters parameters)
		{
			// The loader runs in the component's build output directory and uses the version to
			// choose the task runner file name.
			parameters.WithProcessLoader(new DotNetCoreProcessLoader(component.LocalBuildOutput.BuildOutputDirectory, _targetFrameworkVersion));
		}

		public void ProcessBuildAnalysisResult(LoadTimeQuery query, ComponentBuildAnalysisResult analysisResult, ComponentLoadParameters parameters)
		{
		}

		public IPlatformBuildExtender CreateBuildExtender()
		{
			return new DotNetCoreBuildExtender(_targetFramework, _targetFrameworkVersion);
		}

		public void ProcessComponentAfterLoad(SnapshotComponent component, ComponentLoader.ParsedBuildXml buildXml)
		{
		}
	}
}

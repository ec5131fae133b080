/*
 * Builds and merges .NET Core dependency manifests (.deps.json files) for built components, and
 * prepares test projects to run under a runner host. PrepareForProcessing must run first. It walks
 * the snapshot's dependency graph and caches one manifest per transitive dependency, which both
 * the deps-list builder and the test setup reuse. ProcessSuccessfulBuildOutput then either
 * rewrites the component's manifest as a merge with those cached ones, or just records its
 * content. For test projects it also writes runtime config files, copies runner binaries and
 * writes a merged manifest under the runner's name. The merging itself is done by
 * DotNetCoreDepsMerger, which receives the manifests in priority order plus two sets of assembly
 * names found in the output directory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Compiler;
using nCrunch.TestExecution;
namespace nCrunch.Core.PlatformTypes
{
	public class DotNetCoreBuildExtender : IPlatformBuildExtender
	{
		/// <summary>
		/// Manifests of every transitive dependency, not including the root component. It stays
		/// null until PrepareForProcessing runs, so CreateDepsList(component, buildOutput) would
		/// throw from AddRange before then.
		/// </summary>
		private IList<DepsFile> _allDepsFiles;

		private DotNetCoreFrameworkVersion _targetFrameworkVersion;

		private string _targetFramework;

		public DotNetCoreBuildExtender(string targetFramework, DotNetCoreFrameworkVersion targetFrameworkVersion)
		{
			_targetFramework = targetFramework;
			_targetFrameworkVersion = targetFrameworkVersion;
		}

		public void PrepareForProcessing(SnapshotComponent sourceComponent)
		{
			// Replaces any earlier list, so the cache only reflects the most recent source
			// component.
			_allDepsFiles = CreateDepsList(sourceComponent);
		}

		/// <summary>
		/// Breadth-first traversal: pendingComponents is used as a FIFO queue, and visitedNames
		/// (keyed by UniqueName) stops any component from being queued twice, so shared
		/// dependencies and cycles produce one entry each. For example, if A depends on B and C,
		/// and B depends on C, the result is [B, C], and that order fixes their merge priority.
		/// </summary>
		private IList<DepsFile> CreateDepsList(SnapshotComponent component)
		{
			List<DepsFile> depsFiles = new List<DepsFile>();
			List<SnapshotComponent> pendingComponents = new List<SnapshotComponent>();
			pendingComponents.Add(component);
			HashSet<ComponentUniqueName> visitedNames = new HashSet<ComponentUniqueName>();
			visitedNames.Add(component.UniqueName);
			while (pendingComponents.Count > 0)
			{
				SnapshotComponent current = pendingComponents[0];
				pendingComponents.RemoveAt(0);
				// The root is skipped because its own manifest comes from its fresh build output,
				// which the other CreateDepsList overload adds at the front.
				if (current != component)
				{
					if (current.LocalBuildOutput.DotNetCoreDepsFileContent != null)
					{
						depsFiles.Add(new DepsFile(current.LoadOutput.AssemblyNameInBuildXml, current.LocalBuildOutput.DotNetCoreDepsFileContent));
					}
					else
					{
						// A dependency whose build output recorded no manifest still takes part in
						// the merge through a synthesised one.
						depsFiles.Add(CreateCoreFXFallbackDepsFile(current));
					}
				}
				foreach (SnapshotComponent dependency in from d in current.SnapshotComponentDependencies
					select d.Component)
				{
					if (!visitedNames.Contains(dependency.UniqueName))
					{
						visitedNames.Add(dependency.UniqueName);
						pendingComponents.Add(dependency);
					}
				}
			}
			return depsFiles;
		}

		private DepsFile CreateCoreFXFallbackDepsFile(SnapshotComponent component)
		{
			return new DepsFile(component.LoadOutput.AssemblyNameInBuildXml, "{\"runtimeTarget\"" + ": {\"name\"" + ": \".NETCoreApp\"" + ",\"signature\": \"\"},\"targets\": {\".NETCoreApp\"" + ": {\"" + component.LoadOutput.AssemblyNameInBuildXml + "/\"" + ": {\"dependencies\"" + ": {\"System.Runtime\"" + ": \"9.9.9.9\"" + ",\"System.Runtime.Extensions\"" + ": \"9.9.9.9\"" + ",\"System.Collections\"" + ": \"9.9.9.9\"" + ",\"System.Collections.Concurrent\"" + ": \"9.9.9.9\"" + ",\"System.Threading\"" + ": \"9.9.9.9\"" + ",\"System.Xml.ReaderWriter\"" + ": \"9.9.9.9\"" + ",\"System.Xml.XPath\"" + ": \"9.9.9.9\"" + ",\"System.Linq\"" + ": \"9.9.9.9\"" + ",\"System.Linq.Expressions\"" + ": \"9.9.9.9\"" + ",\"System.Text.RegularExpressions\"" + ": \"9.9.9.9\"" + ",\"System.Globalization\"" + ": \"9.9.9.9\"" + ",\"System.Threading.Timer\"" + ": \"9.9.9.9\"" + ",\"System.Diagnostics.Tools\"" + ": \"9.9.9.9\"" + ",\"System.Reflection.TypeExtensions\"" + ": \"9.9.9.9\"" + ",\"System.Runtime.Loader\"" + ": \"9.9.9.9\"" + ",\"System.Reflection.Emit\"" + ": \"9.9.9.9\"" + ",\"System.Reflection.Emit.ILGeneration\"" + ": \"9.9.9.9\"" + ",\"System.Private.Uri\"" + ": \"9.9.9.9\"" + ",\"System.Diagnostics.TraceSource\"" + ": \"9.9.9.9\"" + ",\"System.Runtime.Serialization.Primitives\"" + ": \"9.9.9.9\"" + ",\"System.Collections.NonGeneric\"" + ": \"9.9.9.9\"" + ",\"System.Diagnostics.Process\"" + ": \"9.9.9.9\"" + ",\"System.AppContext\"" + ": \"9.9.9.9\"" + ",\"System.Globalization.Extensions\"" + ": \"9.9.9.9\"" + ",\"System.Runtime.InteropServices.RuntimeInformation\"" + ": \"9.9.9.9\"" + ",\"System.IO.FileSystem\"" + ": \"9.9.9.9\"" + ",\"System.Console\"" + ": \"9.9.9.9\"" + ",\"System.Diagnostics.Debug\"" + ": \"9.9.9.9\"" + ",\"System.Net.Primitives\"" + ": \"9.9.9.9\"" + ",\"System.Security.Cryptography.X509Certificates\"" + ": \"9.9.9.9\"" + ",\"System.IO\"" + ": \"9.9.9.9\"" + ",\"System.Private.CoreLib\"" + ": \"9.9.9.9\"" + ",\"System.Private.DataContractSerialization\"" + ": \"9.9.9.9\"" + "}}},\"libraries\"" + ": {\"" + component.LoadOutput.AssemblyNameInBuildXml + "/1.0.0.0" + "\": {\"type\"" + ": \"assembly\"" + ",\"runtimeAssemblyGroups\"" + ": [{\"\"" + ":" + "[\"" + component.LoadOutput.AssemblyNameInBuildXml + ".dll\"]" + ",\"assemblyVersion\"" + ":" + "\"1.0.0.0\"" + "}]}}}");
		}

		public void ProcessSuccessfulBuildOutput(SnapshotComponent component, BuildOutput buildOutput, IList<ComponentReference> componentReferences)
		{
			// The manifest is looked for beside the compiled assembly, e.g. Foo.dll gives
			// Foo.deps.json. If it is absent, nothing is recorded and only the test configuration
			// below can still happen.
			FilePath depsFilePath = buildOutput.CompiledAssemblyFilePath.ChangeExtension(".deps.json");
			if (depsFilePath.Exists())
			{
				if (component.CopyReferencedAssembliesToWorkspaceDuringBuild)
				{
					foreach (ComponentReference item in componentReferences)
					{
						// Each referenced component's manifest sits beside its own compiled
						// assembly and is copied into this component's output directory when
						// present.
						FilePath referencedDepsFilePath = ReferenceBuildOutput(item.Component.LocalBuildOutput.CompiledAssemblyFilePath);
						if (referencedDepsFilePath.Exists())
						{
							referencedDepsFilePath.CopyTo(depsFilePath.Directory, false);
						}
					}
					DotNetCoreDepsMerger dotNetCoreDepsMerger = new DotNetCoreDepsMerger();
					List<DepsFile> source = CreateDepsList(component, buildOutput);
					// The merged text is stored on buildOutput, where the root-skipping traversal
					// reads it when this component later appears as a dependency, and is also
					// written back over the original file. The second argument names manifests in
					// the output directory; the third names the listed manifests whose dll or
					// manifest is present there.
					buildOutput.DotNetCoreDepsFileContent = dotNetCoreDepsMerger.MergeDepsInOrderOfPriority(source, GetDepsFilesFromCoreFXDirectory(buildOutput.BuildOutputDirectory), GetDepsFilesFromCoreFXDirectory(buildOutput.BuildOutputDirectory, source));
					depsFilePath.WriteContent(buildOutput.DotNetCoreDepsFileContent, Encoding.UTF8, false);
				}
				else
				{
					// Storing the unmodified content still lets dependents pick up this manifest
					// instead of a synthesised fallback.
					buildOutput.DotNetCoreDepsFileContent = depsFilePath.ReadContentAsString();
				}
			}
			if (component.IsTestProject)
			{
				ConfigureTestComponent(component, buildOutput);
			}
		}

		/// <summary>
		/// Only maps an assembly path to its sibling .deps.json path; existence is checked by
		/// callers.
		/// </summary>
		private FilePath ReferenceBuildOutput(FilePath buildOutputFilePath)
		{
			FilePath depsFilePath = buildOutputFilePath.ChangeExtension(".deps.json");
			return depsFilePath;
		}

		/// <summary>
		/// Returns a new list in priority order: the built component first, then the cached
		/// dependencies in traversal order. Callers append further entries to it.
		/// </summary>
		private List<DepsFile> CreateDepsList(SnapshotComponent component, BuildOutput buildOutput)
		{
			FilePath depsFilePath = ReferenceBuildOutput(buildOutput.CompiledAssemblyFilePath);
			List<DepsFile> list = new List<DepsFile>();
			// The built component goes first, giving its own manifest the highest priority in the
			// merge. A build that produced no .deps.json adds none.
			if (depsFilePath.Exists())
				list.Add(new DepsFile(component.LoadOutput.AssemblyNameInBuildXml, depsFilePath.ReadContentAsString()));
			list.AddRange(_allDepsFiles);
			return list;
		}

		private void ConfigureTestComponent(SnapshotComponent component, BuildOutput buildOutput)
		{
			DirectoryPath buildOutputDirectory = buildOutput.BuildOutputDirectory;
			List<string> list = new List<string>();
			// The first name is the runner host, "dotnet" + version identifier + '-' + processor
			// architecture; all four names are also copied below as "<name>.dll".
			list.Add("dotnet" + _targetFrameworkVersion.GetTaskRunnerVersionIdentifier() + '-' + component.GetProcessorArchitectureForTestProcess());
			list.Add("coreclr");
			list.Add("clrjit");
			list.Add("mscorlib");
			List<string> runtimeFileNames = list;
			string text = runtimeFileNames[0];
			FilePath runtimeConfigFilePath = buildOutputDirectory.GetFile(text + Extensions.GetDotNetCoreRuntimeConfigSuffix(), false);
			// An existing runner runtime config ends the method, so calling it again on an already
			// configured directory copies and merges nothing.
			if (runtimeConfigFilePath.Exists())
			{
				return;
			}
			// The project's own dev runtime config is reused under the runner's name; if there is
			// none, one is generated from the target framework.
			FilePath sourceConfigFilePath = buildOutputDirectory.GetFile(buildOutput.CompiledAssemblyFilePath.GetExtensionlessFileName() + Extensions.GetDotNetCoreRuntimeConfigDevSuffix(), false);
			FilePath targetConfigFilePath = buildOutputDirectory.GetFile(text + Extensions.GetDotNetCoreRuntimeConfigDevSuffix(), false);
			if (sourceConfigFilePath.Exists())
			{
				sourceConfigFilePath.CopyTo(targetConfigFilePath, false);
			}
			else
			{
				GenerateTestRuntimeConfigDevFile(targetConfigFilePath, component.LoadOutput.NugetPackageDirectories);
			}
			RuntimeConfigDevJson runtimeConfigDevJson = new RuntimeConfigDevJson(component.LoadOutput.NugetPackageDirectories);
			runtimeConfigDevJson.WriteToFile(runtimeConfigFilePath);
			List<DepsFile> depsFiles = CreateDepsList(component, buildOutput);
			// The runner's manifest and binaries come from the working directory supplied through
			// ServiceLocator.
			DirectoryPath workingDirectory = ServiceLocator.Get<IWorkingDirectory>().Value;
			FilePath runnerDepsFilePath = workingDirectory.GetFile(text + ".deps.json", false);
			// The runner manifest goes after the component and its dependencies, so those take
			// priority over it in the merge.
			depsFiles.Add(new DepsFile(text, runnerDepsFilePath.ReadContentAsString()));
			foreach (string item in runtimeFileNames)
			{
				workingDirectory.GetFile(item + ".dll", false).CopyTo(buildOutputDirectory, false);
			}
			// Manifests of every .NET Core runtime environment of every applicable test framework
			// are appended last, and only where they exist beside their assembly.
			foreach (TestFrameworkDescription item2 in component.TestFrameworkSelection.AllApplicableFrameworks)
			{
				foreach (TestFrameworkRuntimeEnvironmentReference item3 in item2.RuntimeEnvironments)
				{
					if (item3.SupportedPlatformType == PlatformType.DotNetCore)
					{
						FilePath environmentDepsFilePath = item3.AssemblyFilePath.ChangeExtension(".deps.json");
						if (environmentDepsFilePath.Exists())
						{
							depsFiles.Add(new DepsFile(item3.AssemblyFilePath.GetExtensionlessFileName(), environmentDepsFilePath.ReadContentAsString()));
						}
					}
				}
			}
			DotNetCoreDepsMerger dotNetCoreDepsMerger = new DotNetCoreDepsMerger();
			string content = dotNetCoreDepsMerger.MergeDepsInOrderOfPriority(depsFiles, GetDepsFilesFromCoreFXDirectory(buildOutputDirectory), GetDepsFilesFromCoreFXDirectory(buildOutputDirectory, depsFiles));
			// Written under the runner's name next to the copied runner binaries.
			buildOutputDirectory.GetFile(text + ".deps.json", false).WriteContent(content, (Encoding)null, false);
		}

		private HashSet<string> GetDepsFilesFromCoreFXDirectory(DirectoryPath buildOutputDirectory, List<DepsFile> requiredDepsFiles)
		{
			// Assembly names from the given manifests whose dll or manifest exists in the output
			// directory, compared case-insensitively.
			return requiredDepsFiles.Select((DepsFile d) => d.AssemblyName).Where((string a) => IsNamedCoreFXFallbackAssembly(a, buildOutputDirectory)).ToHashSet((IEqualityComparer<string>)StringComparer.OrdinalIgnoreCase);
		}

		private HashSet<string> GetDepsFilesFromCoreFXDirectory(DirectoryPath buildOutputDirectory)
		{
			// Names are taken from manifest files found directly in the output directory, compared
			// case-insensitively.
			return (from a in buildOutputDirectory.GetFiles("*.deps.json")
				where IsNamedCoreFXFallbackAssembly(a.GetExtensionlessFileName(), a.Directory)
				select a.GetExtensionlessFileName()).ToHashSet((IEqualityComparer<string>)StringComparer.OrdinalIgnoreCase);
		}

		private bool IsNamedCoreFXFallbackAssembly(string assemblyName, DirectoryPath directory)
		{
			// True when either "<name>.dll" or "<name>.deps.json" exists in the directory.
			if (directory.GetFile(assemblyName + ".dll", false).Exists())
			{
				return true;
			}
			return directory.GetFile(assemblyName + ".deps.json", false).Exists();
		}

		private void GenerateTestRuntimeConfigDevFile(FilePath destinationFilePath, DirectoryPath[] nugetPackageDirectories)
		{
			// The SDK fallback folder is appended as the last place to search.
			nugetPackageDirectories = nugetPackageDirectories.Concat(new DirectoryPath[1]
			{
				ServiceLocator.Get<IDotNetCoreSdk>().GetFallbackFolderPath()
			}).ToArray();
			string versionString = _targetFrameworkVersion.VersionString;
			// If the exact version folder is missing, a folder whose name starts with that version
			// followed by '-' can be used instead. For example, "2.1.0-preview1" serves for
			// "2.1.0". If none exists, the requested version is written anyway.
			if (!FrameworkIsAvailable(versionString, nugetPackageDirectories))
			{
				string text = FindFallbackVersion(versionString, nugetPackageDirectories);
				if (text != null)
				{
					versionString = text;
				}
			}
			// Produces {"runtimeOptions":{"framework":{"name":<target
			// framework>,"version":<version>}}}.
			string content = "{ \"runtimeOptions\": {" + "\"framework\": {\"name\": \"" + _targetFramework + "\"" + ",\"version\": \"" + versionString + "\"" + "}}}";
			destinationFilePath.WriteContent(content, (Encoding)null, false);
		}

		private DirectoryPath GetRuntimeDirectory(DirectoryPath nuGetPackageFolder)
		{
			// Runtime versions are looked for as subfolders of the Microsoft.NETCore.App folder in
			// each package root.
			DirectoryPath runtimeDirectory = nuGetPackageFolder.GetDirectory("Microsoft.NETCore.App");
			return runtimeDirectory;
		}

		private bool FrameworkIsAvailable(string versionString, DirectoryPath[] nugetPackageDirectories)
		{
			foreach (DirectoryPath item in nugetPackageDirectories)
			{
				// True as soon as any root contains a folder named exactly after the version.
				if (GetRuntimeDirectory(item).GetDirectory(versionString).Exists())
				{
					return true;
				}
			}
			return false;
		}

		private string FindFallbackVersion(string versionString, DirectoryPath[] nugetPackageDirectories)
		{
			// Enumerates version folders across every existing runtime folder, in the order the
			// package roots are given.
			foreach (DirectoryPath item in from d in nugetPackageDirectories.Select(GetRuntimeDirectory)
				where d.Exists()
				from v in d.GetDirectories()
				select v)
			{
				string name = item.GetName();
				// Only the part before the first '-' is compared, so the first matching folder is
				// returned, with its full name including any suffix.
				if (name.Split('-')[0] == versionString)
				{
					return name;
				}
			}
			return null;
		}
	}
}

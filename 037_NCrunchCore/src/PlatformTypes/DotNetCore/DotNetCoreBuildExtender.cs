using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Compiler;
using nCrunch.Core.ProjectItems;
using nCrunch.TestExecution;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;

namespace nCrunch.Core.PlatformTypes.DotNetCore
{
    /// <summary>
    /// Adjusts .NET Core build output so a test project can be run by the task runner: it merges
    /// .deps.json files across referenced projects and writes runtimeconfig files for the runner.
    /// </summary>
    public class DotNetCoreBuildExtender : IPlatformBuildExtender
    {
        /// <summary>
        /// Static so that every extender shares one resolver, whose lock serializes resolution
        /// across all components.
        /// </summary>
        private static readonly CrunchAssemblyDepsResolver _depsResolver = new CrunchAssemblyDepsResolver();

        private IList<DepsFile> _depsFilesContent;

        private DotNetCoreFrameworkVersion _targetFrameworkVersion;

        private string _targetFramework;

        private readonly EffectiveProcessorArchitecture _processorArchitecture;

        public DotNetCoreBuildExtender(string targetFramework, DotNetCoreFrameworkVersion targetFrameworkVersion, EffectiveProcessorArchitecture processorArchitecture)
        {
            _processorArchitecture = processorArchitecture;
            _targetFramework = targetFramework;
            _targetFrameworkVersion = targetFrameworkVersion;
        }

        /// <summary>
        /// Must run before ProcessSuccessfulBuildOutput, which reads _depsFilesContent through
        /// getUserProjectDepsFiles.
        /// </summary>
        public void PrepareForProcessing(SnapshotComponent sourceComponent)
        {
            _depsFilesContent = getContentOfRelevantDepsFiles(sourceComponent);
        }

        /// <summary>
        /// Breadth-first walk over the transitive dependencies, collecting one DepsFile per
        /// distinct component; the source component itself is excluded.
        /// </summary>
        private IList<DepsFile> getContentOfRelevantDepsFiles(SnapshotComponent sourceComponent)
        {
            var result = new List<DepsFile>();
            var pendingComponents = new List<SnapshotComponent> { sourceComponent };

            // Seeding the set with the source component stops a cycle leading back to it from
            // queuing it again.
            var processedComponents = new HashSet<ComponentUniqueName>
            {
                sourceComponent.UniqueName,
            };

            while (pendingComponents.Count > 0)
            {
                var currentComponent = pendingComponents[0];
                pendingComponents.RemoveAt(0);

                if (currentComponent != sourceComponent)
                {
                    // We don't want to add the deps file from the current hooked project, since we
                    // need to generate a new version of that one with a different name for the hooked version
                    if (currentComponent.LocalBuildOutput.DotNetCoreDepsFileContent != null)
                        result.Add(new DepsFile(currentComponent.LoadOutput.AssemblyNameInBuildXml, currentComponent.LocalBuildOutput.DotNetCoreDepsFileContent));
                    else // This can happen if the referenced project is hooked and hasn't been built yet.
                        result.Add(generateDepsFileContent(currentComponent));
                }

                // A component reached through several paths is queued only once, because the set
                // is updated before it is enqueued.
                var dependencies = currentComponent.SnapshotComponentDependencies.Select(c => c.Component).ToList();
                foreach (var dependency in dependencies)
                {
                    if (!processedComponents.Contains(dependency.UniqueName))
                    {
                        processedComponents.Add(dependency.UniqueName);
                        pendingComponents.Add(dependency);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// The content has trailing commas after some objects, so it depends on the reader
        /// tolerating them.
        /// </summary>
        private DepsFile generateDepsFileContent(SnapshotComponent component)
        {
            // This gets the most minimal .deps.json file we can make that is still (hopefully) good enough to deal with the component
            var depsFileContent =
                  @"{
  ""runtimeTarget"": {
    ""name"": ""placeholder"",
  },
  ""targets"": {
    ""placeholder"": {
      """ + component.LoadOutput.AssemblyNameInBuildXml + @"/1.0.0"": {
        ""runtime"": {
          """ + component.LoadOutput.AssemblyNameInBuildXml + @".dll"": {}
        },
        ""compile"": {
          """ + component.LoadOutput.AssemblyNameInBuildXml + @".dll"": {}
        }
      },
    }
  },
  ""libraries"": {
    """ + component.LoadOutput.AssemblyNameInBuildXml + @"/1.0.0"": {
      ""type"": ""project"",
      ""serviceable"": false,
      ""sha512"": """"
    },
  }
}";
            return new DepsFile(component.LoadOutput.AssemblyNameInBuildXml, depsFileContent);
        }

        public void ProcessSuccessfulBuildOutput(SnapshotComponent component, BuildOutput buildOutput, IList<ComponentReference> componentReferences)
        {
            // Nothing is merged when the build produced no .deps.json; test projects still get
            // their runtime directory below.
            var depsFilePath = buildOutput.CompiledAssemblyFilePath.ChangeExtension("deps.json");

            if (depsFilePath.Exists())
            {
                // Referenced projects' .deps.json files are only copied into the output when their
                // assemblies are copied into the workspace too; otherwise the existing file is
                // kept as built.
                if (component.CopyReferencedAssembliesToWorkspaceDuringBuild)
                {
                    foreach (var reference in componentReferences)
                    {
                        var referenceDeps = getDepsFile(reference.Component.LocalBuildOutput.CompiledAssemblyFilePath);
                        if (referenceDeps.Exists())
                            referenceDeps.CopyTo(depsFilePath.Directory);
                    }

                    var depsMerger = new DotNetCoreDepsMerger();

                    var relevantDepsFiles = getUserProjectDepsFiles(component, buildOutput);

                    // The first entry from getUserProjectDepsFiles is the project's own file, so
                    // it takes the highest merge priority.
                    var newDependencyData = depsMerger.MergeDepsInOrderOfPriority(relevantDepsFiles, GetCollocatedAssemblies(buildOutput.BuildOutputDirectory), GetCollocatedProjects(buildOutput.BuildOutputDirectory, relevantDepsFiles));

                    // An executable output also gets the test runtime assembly copied in and
                    // registered as a dependency of the project in the merged deps data.
                    if (buildOutput.CompiledAssemblyFilePath.ChangeExtension("exe").Exists())
                    {
                        var ncrunchTestRuntimeAssemblyName = getNCrunchTestRuntimeAssemblyName();
                        var ncrunchTestRuntimeAssemblyFile = ServiceLocator.Get<IWorkingDirectory>().Value.GetFile(ncrunchTestRuntimeAssemblyName + ".dll");
                        ncrunchTestRuntimeAssemblyFile.CopyTo(buildOutput.BuildOutputDirectory);
                        var assemblyName = AssemblyName.GetAssemblyName(ncrunchTestRuntimeAssemblyFile.AbsolutePath).Version.ToString();
                        var fileVersion = FileVersionInfo.GetVersionInfo(ncrunchTestRuntimeAssemblyFile.AbsolutePath).FileVersion;
                        newDependencyData = depsMerger.AddAssemblyReference(newDependencyData, component.LoadOutput.AssemblyNameInBuildXml, ncrunchTestRuntimeAssemblyName, assemblyName, fileVersion);
                    }

                    buildOutput.DotNetCoreDepsFileContent = newDependencyData;

                    // UTF8Encoding(false) writes no byte order mark.
                    depsFilePath.WriteContent(buildOutput.DotNetCoreDepsFileContent, new UTF8Encoding(false));
                }
                else
                    buildOutput.DotNetCoreDepsFileContent = depsFilePath.ReadContentAsString(Encoding.UTF8);
            }

            if (component.IsTestProject)
                createDotNetCoreRuntimeDirectory(component, buildOutput);
        }

        private string getNCrunchTestRuntimeAssemblyName()
        {
            return "nCrunch.TestRuntime.DotNetCore";
        }

        private FilePath getDepsFile(FilePath compiledAssemblyFilePath)
        {
            return compiledAssemblyFilePath.ChangeExtension("deps.json");
        }

        /// <summary>
        /// Order matters for priority: the project's freshly built file comes first, followed by
        /// the transitive files collected in PrepareForProcessing.
        /// </summary>
        private List<DepsFile> getUserProjectDepsFiles(SnapshotComponent component, BuildOutput buildOutput)
        {
            var userProjectDepsFile = getDepsFile(buildOutput.CompiledAssemblyFilePath);
            var result = new List<DepsFile>();
            if (userProjectDepsFile.Exists())
                result.Add(new DepsFile(component.LoadOutput.AssemblyNameInBuildXml, userProjectDepsFile.ReadContentAsString(Encoding.UTF8)));

            result.AddRange(_depsFilesContent);
            return result;
        }

        /// <summary>
        /// Writes the task runner's runtimeconfig.json, runtimeconfig.dev.json and .deps.json, and
        /// copies the runner assemblies next to the test project output.
        /// </summary>
        private void createDotNetCoreRuntimeDirectory(SnapshotComponent component, BuildOutput buildOutput)
        {
            var assemblyNames = new List<string>
            {
                $"nCrunch.TaskRunner.DotNetCore.{_targetFrameworkVersion.GetTaskRunnerVersionIdentifier()}.{component.GetProcessorArchitectureForTestProcess()}",
                "nCrunch.Common.DotNetCore",
                "nCrunch.TestExecution.DotNetCore",
                "nCrunch.TestRuntime.DotNetCore",
            };

            // The task runner's name is built from the framework version and the processor
            // architecture, so each combination gets its own config files.
            var taskRunnerAssemblyName = assemblyNames[0];

            var buildOutputDirectory = buildOutput.BuildOutputDirectory;
            var runtimeConfigDevFile = buildOutputDirectory.GetFile(taskRunnerAssemblyName + ".runtimeconfig.dev.json");

            // If we have a dev file, it is going to contain critical information for the task runner to find it's dependent frameworks,
            // and it must have been written by the host process, so we leave them untouched as if we write them we risk breaking
            // the process they are intended for.
            if (runtimeConfigDevFile.Exists())
                return;

            var runtimeConfigFile = buildOutputDirectory.GetFile(taskRunnerAssemblyName + ".runtimeconfig.json");
            generateRuntimeConfigJsonFile(component, runtimeConfigFile, component.LoadOutput.NugetPackageDirectories);

            var runtimeDevJsonContent = new RuntimeConfigDevJson(component.LoadOutput.NugetPackageDirectories);
            runtimeDevJsonContent.WriteToFile(runtimeConfigDevFile, _processorArchitecture);

            var relevantDepsFiles = getUserProjectDepsFiles(component, buildOutput);

            var sourceAssemblyDirectory = ServiceLocator.Get<IWorkingDirectory>().Value;

            // We add in the NCrunch provided dependencies here so that we don't fail to resolve 
            // since they might include environment specific packages (e.g. runtime specific, targeting WSL etc.)
            // that we need to be able to resolve the runtime dll's for.
            // Failing to include them would cause us to fallback to pre-installed versions of the .deps.json files
            // Which work for resolving the assembly we pass in, but not any environment specific things for the 
            // test runner itself.
            var projectFilePath = component.Members.Select(m => m.FilePath).FirstOrDefault(m => m.GetFileName().CompareCaseInsensitive("global.json"));
            // Resolved after the user's deps files, so the task runner's dependencies sit below
            // them in merge priority.
            relevantDepsFiles.Add(_depsResolver.ResolveDepsContentForNCrunchAssembly(taskRunnerAssemblyName, sourceAssemblyDirectory, component.TargetFramework, component.BuildEngineId, projectFilePath, buildOutput, component.IdeDescriptor));

            foreach (var assemblyName in assemblyNames)
            {
                var srcFile = sourceAssemblyDirectory.GetFile(assemblyName + ".dll");
                srcFile.CopyTo(buildOutputDirectory);
            }

            foreach (var framework in component.TestFrameworkSelection.AllApplicableFrameworks)
            {
                foreach (var environment in framework.RuntimeEnvironments)
                {
                    if (environment.SupportedPlatformType == PlatformType.DotNetCore)
                    {
                        // Only test framework environments that ship a .deps.json are resolved;
                        // the others are left out of the merge.
                        if (environment.AssemblyFilePath.ChangeExtension("deps.json").Exists())
                            relevantDepsFiles.Add(_depsResolver.ResolveDepsContentForNCrunchAssembly(environment.AssemblyFilePath.GetExtensionlessFileName(), environment.AssemblyFilePath.Directory, component.TargetFramework, component.BuildEngineId, projectFilePath, buildOutput, component.IdeDescriptor));
                    }
                }
            }

            var depsMerger = new DotNetCoreDepsMerger();
            var newDependencyData = depsMerger.MergeDepsInOrderOfPriority(relevantDepsFiles, GetCollocatedAssemblies(buildOutputDirectory), GetCollocatedProjects(buildOutputDirectory, relevantDepsFiles));
            var depsFileForTaskRunner = buildOutputDirectory.GetFile(taskRunnerAssemblyName + ".deps.json");
            depsFileForTaskRunner.WriteContent(newDependencyData, new UTF8Encoding(false));
        }

        /// <summary>
        /// Names of deps entries whose assembly, either .dll or .exe, already sits in the output
        /// directory; the comparison is case-insensitive.
        /// </summary>
        private HashSet<string> GetCollocatedProjects(DirectoryPath buildOutputDirectory, List<DepsFile> relevantDepsFiles)
        {
            return relevantDepsFiles.Select(d => d.AssemblyName).Where(p => hasCollocatedAssembly(p, buildOutputDirectory)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        private HashSet<string> GetCollocatedAssemblies(DirectoryPath buildOutputDirectory)
        {
            return buildOutputDirectory.GetFiles("*.*").Where(f => f.HasExtension("dll") || f.HasExtension("exe")).Select(f => f.GetExtensionlessFileName()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        private bool hasCollocatedAssembly(string projectName, DirectoryPath buildOutputDirectory)
        {
            return buildOutputDirectory.GetFile(projectName + ".dll").Exists() || buildOutputDirectory.GetFile(projectName + ".exe").Exists();
        }

        private void generateRuntimeConfigJsonFile(SnapshotComponent component, FilePath runtimeConfigJsonFile, DirectoryPath[] nugetPackageDirectories)
        {
            // The SDK fallback folder is appended last, so it is searched after the project's own
            // package directories.
            nugetPackageDirectories = nugetPackageDirectories.Concat(new[] { ServiceLocator.Get<IDotNetCoreSdk>().GetFallbackFolderPath(_processorArchitecture) }).ToArray();

            // BACK COMPAT: Previously, the original framework version reported by the compiler was enough for it to work, since it would resolve to the installed version
            // In cases where developers are using previews, we need to find where it is located, and resolve the precise version, hence some additional logic here to do that
            string targetFrameworkVersion = _targetFrameworkVersion.VersionString;

            if (!frameworkIsInstalled(targetFrameworkVersion, nugetPackageDirectories))
            {
                // Maybe we are doing a preview, and the prerelease version number is different than the targeted version number, so we have to find it to make things work
                var bestPreviewVersion = findBestPreviewVersion(targetFrameworkVersion, nugetPackageDirectories);
                if (bestPreviewVersion != null)
                    targetFrameworkVersion = bestPreviewVersion;
            }

            // Need to use the general targetframework for the tfm, otherwise we can't run it

            var generalTargetFramework = getGeneralTargetFramework(_targetFramework);

            // When there is a single framework the "framework" object form is written; when there
            // are several, the "frameworks" array form is written instead.
            var frameworksForRuntimeConfig = getFrameworksForRuntimeConfig(component, targetFrameworkVersion);

            string outputJson;
            if (frameworksForRuntimeConfig.Length == 1)
                outputJson = @"{
   ""runtimeOptions"": {
       ""tfm"": """ + generalTargetFramework + @""",
       ""framework"": {
           ""name"": """ + frameworksForRuntimeConfig[0].Name + @""",
           ""version"": """ + frameworksForRuntimeConfig[0].Version + @"""
       }
   }
}";
            else
            {
                outputJson = @"{
  ""runtimeOptions"": {
    ""tfm"": """ + generalTargetFramework + @""",
    ""frameworks"": [
";
                for (var i = 0; i < frameworksForRuntimeConfig.Length; i++)
                {
                    outputJson +=
@"      {
        ""name"": """ + frameworksForRuntimeConfig[i].Name + @""",
        ""version"": """ + frameworksForRuntimeConfig[i].Version + @"""
";
                    // Leaves out the comma after the final element, because JSON arrays do not
                    // allow a trailing comma.
                    outputJson += i == frameworksForRuntimeConfig.Length - 1 ? "      }\r\n" : "      },\r\n";
                }

                outputJson += @"    ]
  }
}";
            }

            runtimeConfigJsonFile.WriteContent(outputJson, new UTF8Encoding(false));
        }

        /// <summary>
        /// Strips the platform suffix; for example "net6.0-windows" becomes "net6.0", and input
        /// with no '-' is returned unchanged.
        /// </summary>
        private static string getGeneralTargetFramework(string specificTargetFramework)
        {
            if (!specificTargetFramework.Contains('-'))
                return specificTargetFramework;

            return specificTargetFramework.GetAllTextBeforeSubstring("-");
        }

        private static ReferencedFramework[] getFrameworksForRuntimeConfig(SnapshotComponent component, string targetFrameworkVersion)
        {
            var referencedFrameworks = new List<ReferencedFramework>();
            referencedFrameworks.AddRange(component.LoadOutput.ReferencedFrameworks);

            // Replace any Microsoft.WindowsDesktop.App.* named frameworks into the main framework
            foreach (var reference in referencedFrameworks.Where(r => r.Name.StartsWith("Microsoft.WindowsDesktop.App", StringComparison.OrdinalIgnoreCase)).ToList())
            {
                referencedFrameworks.Remove(reference);
                referencedFrameworks.Add(new ReferencedFramework("Microsoft.WindowsDesktop.App", reference.Version));
            }

            var resolvedFrameworks = new List<ReferencedFramework>();
            var processorArchitecture = component.GetProcessorArchitectureForTestProcess();

            // Names are grouped case-insensitively; for each name, the highest version that is
            // installed for the test process's architecture is kept, and the name is dropped if no
            // version is installed.
            foreach (var uniqueReference in referencedFrameworks.Select(r => r.Name.ToLower()).Distinct())
            {
                // We always attempt to resolve the version used by the application if possible, since the closest installed version may differ
                var referencedFramework = referencedFrameworks.Where(r => r.Name.ToLower().Equals(uniqueReference)).OrderByDescending(v => v.Version).FirstOrDefault(framework => ServiceLocator.Get<IDotNetCoreSdk>().CheckReferencedFrameworkIsInstalled(processorArchitecture, framework));
                if (referencedFramework != null)
                    resolvedFrameworks.Add(referencedFramework);
            }

            foreach (var explicitReference in component.LoadOutput.ExplicitlyAddedFrameworkReferences)
            {
                // WindowsForms is skipped and WPF is mapped to the main WindowsDesktop framework,
                // so both end up as at most one Microsoft.WindowsDesktop.App entry.
                if (explicitReference.CompareCaseInsensitive("Microsoft.WindowsDesktop.App.WindowsForms"))
                    continue;

                string referenceToUse;
                if (explicitReference.CompareCaseInsensitive("Microsoft.WindowsDesktop.App.WPF"))
                    referenceToUse = "Microsoft.WindowsDesktop.App";
                else
                    referenceToUse = explicitReference;

                // If we've already included this framework from a dependency, don't try to add a duplicate
                if (resolvedFrameworks.Any(r => r.Name.CompareCaseInsensitive(referenceToUse)))
                    continue;

                resolvedFrameworks.Add(new ReferencedFramework(referenceToUse, targetFrameworkVersion));
            }

            // Ignore any "fake" references that are intended for .deps.json purposes but not included into the actually installed frameworks
            resolvedFrameworks.RemoveAll(f => f.Name.CompareCaseInsensitive("Microsoft.Windows.SDK.NET.Ref") || f.Name.CompareCaseInsensitive("Microsoft.Windows.SDK.NET.Ref.Windows"));

            // MAUI frameworks must not end up in the runtimeconfig.json file, otherwise there will be random references to the installed MAUI version
            // in it.  The netX-platform library should still get loaded without help regardless.
            resolvedFrameworks.RemoveAll(f => f.Name.StartsWith("Microsoft.Maui.", StringComparison.OrdinalIgnoreCase));

            // Any other framework should trump the NETCore framework.
            if (resolvedFrameworks.Count != resolvedFrameworks.Count(r => r.Name.CompareCaseInsensitive("Microsoft.NETCore.App")))
                resolvedFrameworks.RemoveAll(r => r.Name.CompareCaseInsensitive("Microsoft.NETCore.App"));

            // Guarantees at least one framework, so frameworksForRuntimeConfig[0] in the caller is
            // always valid.
            if (resolvedFrameworks.Count == 0)
                resolvedFrameworks.Add(new ReferencedFramework("Microsoft.NETCore.App", targetFrameworkVersion));

            return resolvedFrameworks.ToArray();
        }

        private DirectoryPath getFrameworkRoot(DirectoryPath nugetPackageDirectory)
        {
            return nugetPackageDirectory.GetDirectory("Microsoft.NETCore.App");
        }

        private bool frameworkIsInstalled(string version, DirectoryPath[] nugetPackageDirectories)
        {
            foreach (var nugetPackageDirectory in nugetPackageDirectories)
            {
                var root = getFrameworkRoot(nugetPackageDirectory);
                var versionDirectory = root.GetDirectory(version);

                if (versionDirectory.Exists())
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the first folder, in descending order by name, whose part before '-' equals the
        /// version; for example, "7.0.0" matches "7.0.0-rc.2". Because the order is by string, it
        /// is not a semantic-version order.
        /// </summary>
        private string findBestPreviewVersion(string version, DirectoryPath[] nugetPackageDirectories)
        {
            foreach (var directory in nugetPackageDirectories.Select(getFrameworkRoot).Where(r => r.Exists()).SelectMany(r => r.GetDirectories().OrderByDescending(d => d.GetName())))
            {
                var directoryName = directory.GetName();
                if (directoryName.Split('-')[0] == version)
                    return directoryName;
            }

            return null;
        }
    }
}

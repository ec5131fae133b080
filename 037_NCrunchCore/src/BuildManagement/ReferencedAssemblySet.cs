/*
 * Works out which assembly paths a snapshot component is compiled against. The constructor first
 * collects the outputs of explicitly referenced components, then the component's own external
 * references, redirected to workspace copies where the workspace maps them, and deduplicates them.
 * Two alignment passes then swap test framework assemblies for the priority paths that fit the
 * platform and the referenced version. Implicitly referenced components only contribute lists of
 * project and assembly paths. After a build,
 * AdjustAssemblyReferencesUsingReferencesOutputFromBuild can replace framework reference paths
 * with the ones the build used. Every referenced component must already have a LocalBuildOutput,
 * or construction throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Compiler;
using nCrunch.Compiler.BuildDataExtraction;
using nCrunch.Compiler.Workspacing;
using nCrunch.Core.ProjectItems;
using nCrunch.TestExecution;
using nCrunch.TestExecution.PlatformTypes;

namespace nCrunch.Core.BuildManagement
{
    // Inside the namespace so its ToHashSet(comparer) wins over System.Linq's (net48 has both).
    using nCrunch.Common.Containers;

    public class ReferencedAssemblySet
    {
        private readonly SnapshotComponent _snapshotComponent;
        /// <summary>
        /// Both alignment passes add to this set as a side effect, so a path added by both passes
        /// appears only once in ApplicableTestFrameworkAssemblyFilePaths.
        /// </summary>
        private readonly HashSet<FilePath> _applicableTestFrameworkAssemblyFilePaths = new HashSet<FilePath>();

        public ReferencedAssemblySet(SnapshotComponent snapshotComponent, Workspace workspace, IList<ComponentReference> referencedComponents)
        {
            _snapshotComponent = snapshotComponent;
            // Created before logAssemblyReferenceStatuses, which appends each direct reference
            // whose file is missing.
            MissingAssemblies = new List<FilePath>();
            // Must be assigned before the next line, because getReferencedAssemblies starts its
            // list from ProjectReferences.
            ProjectReferences = getProjectReferenceAssemblies(referencedComponents);
            var referencedAssemblies = getReferencedAssemblies(snapshotComponent, workspace);

            DirectAssemblyReferences = referencedAssemblies.Where(r => !r.IsIndirectReference).ToArray();
            var allApplicableTestFrameworkAssemblyReferences = getTestFrameworkAssemblyFileReferences(
                snapshotComponent.TestFrameworkSelection.AllApplicableFrameworks);
            // Alignment runs twice: once over direct references only and once over direct plus
            // indirect references. Both passes feed the same applicable-framework set.
            AdjustedDirectAssemblyReferences = adjustReferencedAssembliesForTestFrameworkAlignment(
                DirectAssemblyReferences,
                allApplicableTestFrameworkAssemblyReferences,
                snapshotComponent.PlatformType.PlatformType);

            AdjustedDirectAndIndirectAssemblyReferences = adjustReferencedAssembliesForTestFrameworkAlignment(
                referencedAssemblies,
                allApplicableTestFrameworkAssemblyReferences,
                snapshotComponent.PlatformType.PlatformType);

            ImplicitlyReferencedProjectFilePaths = getImplicitlyReferencedFilePaths(referencedComponents, b => b.ProjFilePath);

            ImplicitlyReferencedAssemblyFilePaths = getImplicitlyReferencedFilePaths(referencedComponents, b => b.CompiledAssemblyFilePath);

            // Taken only after both alignment passes, so it includes paths added by either pass.
            ApplicableTestFrameworkAssemblyFilePaths = _applicableTestFrameworkAssemblyFilePaths.ToArray();

            logAssemblyReferenceStatuses();
        }

        /// <summary>
        /// Adds an analyzer entry for the path unless the path is null or an analyzer entry with
        /// that exact path already exists. A non-analyzer entry with the same path does not count,
        /// so both can exist side by side.
        /// </summary>
        private void ensureAnalyzerDependencyIsReferenced(
            List<AssemblyReferenceFile> references,
            FilePath analyzerReference,
            bool isNotDeclaredAsProjectReference)
        {
            if (analyzerReference != null && !references.Any(f => f.Path == analyzerReference && f.IsAnalyzerReference))
            {
                references.Add(new AssemblyReferenceFile
                               {
                                   Path = analyzerReference,
                                   IsAnalyzerReference = true,
                                   Properties = new Dictionary<string, string>(),
                                   IsNotDeclaredAsProjectReference = isNotDeclaredAsProjectReference
                               });
            }
        }

        /// <summary>
        /// Turns each explicit referenced component into an entry that points at its compiled
        /// assembly and carries the reference's properties. A ReferenceOutputAssembly value of
        /// false, in any letter case, sets IsNotDeclaredAsProjectReference. When OutputItemType is
        /// exactly Analyzer, the entry is flagged as an analyzer. Its explicit analyzer dependency,
        /// with the flag false, and each analyzer dependency of its build output, inheriting the
        /// entry's flag, are added ahead of it, skipping duplicates.
        /// </summary>
        private AssemblyReferenceFile[] getProjectReferenceAssemblies(IList<ComponentReference> referencedComponents)
        {
            var assemblyReferenceFiles = new List<AssemblyReferenceFile>();

            foreach (var component in referencedComponents.Where(r => !r.IsImplicitReference))
            {
                // Throws before anything is read from a component that has no local build output.
                ensureComponentHasBeenBuilt(component);

                var assemblyReferenceFile = new AssemblyReferenceFile
                                            {
                                                Path = component.Component.LocalBuildOutput.CompiledAssemblyFilePath,
                                                Properties = component.Properties,
                                                IsNotDeclaredAsProjectReference = component.Properties.TryGet("ReferenceOutputAssembly").CompareCaseInsensitive("false")
                                            };

                if (assemblyReferenceFile.Properties.TryGet("OutputItemType") == "Analyzer")
                {
                    assemblyReferenceFile.IsAnalyzerReference = true;
                    ensureAnalyzerDependencyIsReferenced(assemblyReferenceFiles, component.Component.PlatformType.GetExplicitAnalyzerDependency(), false);

                    foreach (var analyzerDependency in component.Component.LocalBuildOutput.AnalyzerDependencies)
                    {
                        ensureAnalyzerDependencyIsReferenced(assemblyReferenceFiles, analyzerDependency, assemblyReferenceFile.IsNotDeclaredAsProjectReference);
                    }
                }

                assemblyReferenceFiles.Add(assemblyReferenceFile);
            }

            return assemblyReferenceFiles.ToArray();
        }

        /// <summary>
        /// Refines the references after a build, using the assemblies the build reported and the
        /// NuGet package directories. A null list returns at once and leaves
        /// DirectAndIndirectAssemblyReferencesAdjustedByBuildOutput as it was, which is null if it
        /// was never set.
        /// </summary>
        public void AdjustAssemblyReferencesUsingReferencesOutputFromBuild(FilePath[] assembliesUsedByBuild, DirectoryPath[] nugetPackageDirectories)
        {
            if (assembliesUsedByBuild == null)
            {
                return;
            }

            // Keyed by file name without extension, so a reference can find the build's copy of
            // the same assembly at a different path. Duplicate names are dropped rather than
            // throwing.
            var buildOutputAssemblies = assembliesUsedByBuild
                .ToDictionaryDiscardingDuplicates(
                    a => a,
                    a => a,
                    new FileNameWithoutExtensionComparer());

            var adjustedReferences = new List<FilePath>(AdjustedDirectAndIndirectAssemblyReferences.Length);
            // Only direct SDK references or redirectable framework references may be swapped for a
            // build output path.
            var frameworkAssemblyReferences = DirectAssemblyReferences
                .Where(a => a.IsSDKReference || a.IsRedirectableFrameworkReference)
                .Select(r => r.Path)
                .ToHashSet(new FileNameWithoutExtensionComparer());

            // Framework reference paths can be incorrect if they're forced onto a specific version using some extreme reference hints, in which
            // case the build output might provide a better reference path.
            var applicableTestFrameworkAssemblyPathHash = ApplicableTestFrameworkAssemblyFilePaths
                .ToHashSet(new FileNameWithoutExtensionComparer());

            // Example: if a framework reference to System.Runtime.dll is in the list and the build
            // used a System.Runtime.dll elsewhere, the build's path is taken. The exception is a
            // name belonging to an applicable test framework assembly, which keeps its aligned
            // path. The list's order is preserved.
            foreach (var adjustedAssemblyReference in AdjustedDirectAndIndirectAssemblyReferences)
            {
                var buildOutputReference = buildOutputAssemblies.TryGet(adjustedAssemblyReference);
                if (buildOutputReference != null
                    && frameworkAssemblyReferences.Contains(adjustedAssemblyReference)
                    && !applicableTestFrameworkAssemblyPathHash.Contains(adjustedAssemblyReference))
                {
                    adjustedReferences.Add(buildOutputReference);
                }
                else
                {
                    adjustedReferences.Add(adjustedAssemblyReference);
                }
            }

            // Keyed by extensionless file name, so the next loop adds a build-used assembly only
            // when no reference with that name is already present.
            var adjustedReferencesHash = new HashSet<FilePath>(
                adjustedReferences,
                new FileNameWithoutExtensionComparer());

            // System-path or NuGet-package assemblies that the build used but the list lacks are
            // inserted at the front. Because each goes to index 0, inputs A then B end up as B, A,
            // followed by the rest.
            foreach (var assembliesUsedByBuildLeftOut in assembliesUsedByBuild.Where(a => a.IsUnderSystemPath() || isFromNugetPackage(a, nugetPackageDirectories)))
            {
                if (adjustedReferencesHash.Add(assembliesUsedByBuildLeftOut))
                {
                    adjustedReferences.Insert(0, assembliesUsedByBuildLeftOut);
                }
            }

            DirectAndIndirectAssemblyReferencesAdjustedByBuildOutput = adjustedReferences.ToArray();
        }

        /// <summary>
        /// True when the reference lies inside any of the listed directories; an empty array gives
        /// false.
        /// </summary>
        private bool isFromNugetPackage(FilePath reference, DirectoryPath[] nugetPackageDirectories)
            => nugetPackageDirectories.Any(d => reference.IsContainedInDirectory(d));

        /// <summary>
        /// Entries for explicit project references plus any analyzer dependencies they bring in, in
        /// the order getProjectReferenceAssemblies built them.
        /// </summary>
        public AssemblyReferenceFile[] ProjectReferences { get; private set; }

        /// <summary>
        /// Project and external references after deduplication, leaving out those flagged as
        /// indirect. Logging and MissingAssemblies are based on this list.
        /// </summary>
        public AssemblyReferenceFile[] DirectAssemblyReferences { get; private set; }

        /// <summary>
        /// Null until AdjustAssemblyReferencesUsingReferencesOutputFromBuild runs with a non-null
        /// list.
        /// </summary>
        public FilePath[] DirectAndIndirectAssemblyReferencesAdjustedByBuildOutput { get; private set; }

        /// <summary>
        /// Direct references with test framework assemblies realigned to the applicable priority
        /// paths.
        /// </summary>
        public FilePath[] AdjustedDirectAssemblyReferences { get; private set; }

        /// <summary>
        /// The same alignment applied to direct and indirect references; it is the base list for
        /// the build-output adjustment.
        /// </summary>
        public FilePath[] AdjustedDirectAndIndirectAssemblyReferences { get; private set; }

        /// <summary>
        /// Test framework paths that either alignment pass added.
        /// </summary>
        public FilePath[] ApplicableTestFrameworkAssemblyFilePaths { get; private set; }

        public FilePath[] ImplicitlyReferencedProjectFilePaths { get; private set; }

        public FilePath[] ImplicitlyReferencedAssemblyFilePaths { get; private set; }
        
        /// <summary>
        /// Direct references whose file did not exist when the set was constructed; the list is not
        /// rechecked later.
        /// </summary>
        public IList<FilePath> MissingAssemblies { get; private set; }

        /// <summary>
        /// Walks implicit references only and picks one path from each one's local build output
        /// through the selector. The constructor calls it once for project file paths and once for
        /// compiled assembly paths, so both lists follow the same component order.
        /// </summary>
        private FilePath[] getImplicitlyReferencedFilePaths(IList<ComponentReference> referencedComponents, Func<BuildOutput, FilePath> filePathRetriever)
        {
            var filePaths = new List<FilePath>();

            foreach (var component in referencedComponents.Where(r => r.IsImplicitReference))
            {
                ensureComponentHasBeenBuilt(component);

                filePaths.Add(filePathRetriever(component.Component.LocalBuildOutput));
            }

            return filePaths.ToArray();
        }

        private static void ensureComponentHasBeenBuilt(ComponentReference component)
        {
            if (component.Component.LocalBuildOutput == null)
            {
                throw new ApplicationException("Cannot compile a component when its references haven't been built yet");
            }
        }

        /// <summary>
        /// Starts from ProjectReferences and appends the component's external references that are
        /// not marked related. If the workspace maps a reference's original path, a clone gets the
        /// workspace path instead. For BCL redirections, the clone's HintPath property is also set
        /// to that absolute path.
        /// </summary>
        private AssemblyReferenceFile[] getReferencedAssemblies(SnapshotComponent snapshotComponent, Workspace workspace)
        {
            var directAssemblyReferences = new List<AssemblyReferenceFile>();

            directAssemblyReferences.AddRange(ProjectReferences);

            foreach (var existingExternalAssemblyReference in snapshotComponent.AssemblyReferences.Where(r => !r.IsRelated))
            {
                var redirectedReference = workspace.AssemblyReferencesByOriginalPath.TryGet(existingExternalAssemblyReference.File.Path);

                if (redirectedReference == null)
                {
                    directAssemblyReferences.Add(existingExternalAssemblyReference.File);
                }
                else
                {
                    var redirectedAssemblyReferenceFile = existingExternalAssemblyReference.File.Clone();
                    redirectedAssemblyReferenceFile.Path = redirectedReference.FilePathInWorkspace;

                    if (redirectedReference.IsBCLRedirectedReference)
                    {
                        redirectedAssemblyReferenceFile.Properties["HintPath"] = redirectedReference.FilePathInWorkspace.AbsolutePath;
                    }

                    directAssemblyReferences.Add(redirectedAssemblyReferenceFile);
                }
            }

            // Distinct keeps the first of any entries the comparer treats as equal, so a project
            // reference wins over a later external reference it matches.
            return directAssemblyReferences.Distinct(new BuildAssemblyReferenceFileNameComparer()).ToArray();
        }

        /// <summary>
        /// First removes every path whose name matches any test framework file reference, whatever
        /// that reference's platform. It then adds back the framework paths that apply: those with
        /// no platform or the component's platform, and with either no full version range or a
        /// range that contains the project's own referenced version. A framework name that fails
        /// the range check is therefore dropped from the result altogether. Each path added is also
        /// recorded in _applicableTestFrameworkAssemblyFilePaths.
        /// </summary>
        private FilePath[] adjustReferencedAssembliesForTestFrameworkAlignment(
            IList<AssemblyReferenceFile> referencedAssemblyFilePaths,
            TestFrameworkFileReference[] frameworkAssemblyFileReferences,
            PlatformType platformType)
        {
            // Note: the paths returned are the original references which correspond to the currently 
            // active test framework. Other test frameworks the new project might have on its references
            // are ignored. 
            var frameworkPathHash = frameworkAssemblyFileReferences.Select(r => r.FilePath).ToHashSet(new FileNameWithoutExtensionComparer());
            var adjustedReferences = new List<FilePath>(referencedAssemblyFilePaths.Select(f => f.Path));

            // Framework references are never correct because they lack version data and they're in the GAC which means they have the wrong path. I would love
            // to exclude framework references in the AssemblyReferenceEvaluator but it's used more widely.
            adjustedReferences.RemoveAll(frameworkPathHash.Contains);

            foreach (var frameworkFileReference in frameworkAssemblyFileReferences)
            {
                if (frameworkFileReference.PlatformType.HasValue && frameworkFileReference.PlatformType.Value != platformType)
                {
                    continue;
                }

                // With either bound missing there is no range to test, so the path is always
                // added.
                if (frameworkFileReference.VersionRangeStart == null || frameworkFileReference.VersionRangeEnd == null)
                {
                    adjustedReferences.Add(frameworkFileReference.FilePath);
                    _applicableTestFrameworkAssemblyFilePaths.Add(frameworkFileReference.FilePath);
                    continue;
                }
                
                if (checkShouldAddFrameworkAssembly(referencedAssemblyFilePaths, frameworkFileReference))
                {
                    adjustedReferences.Add(frameworkFileReference.FilePath);
                    _applicableTestFrameworkAssemblyFilePaths.Add(frameworkFileReference.FilePath);
                }
            }

            return adjustedReferences.ToArray();
        }

        /// <summary>
        /// Looks for the project's first reference with the same extensionless file name; if there
        /// is none, the framework assembly is added. Otherwise both bounds are inclusive. For a
        /// range of 2.0 to 3.0, referenced versions 2.0, 2.5 and 3.0 add it, but 3.1 does not.
        /// </summary>
        private bool checkShouldAddFrameworkAssembly(IEnumerable<AssemblyReferenceFile> referencedAssemblyFilePaths, TestFrameworkFileReference frameworkFileReference)
        {
            var frameworkFilePath = frameworkFileReference.FilePath;
            var currentReference = referencedAssemblyFilePaths.FirstOrDefault(r => r.Path.HasSameExtensionlessFileName(frameworkFilePath));

            if (currentReference == null)
            {
                return true;
            }

            var currentReferenceAssemblyVersion = GetCurrentlyReferencedVersionForAssemblyReference(currentReference);
            
            // The comparisons are subtly different: if the VersionRangeEnd is inclusive then we must ADD THE FRAMEWORK ASSEMBLY REFERENCE
            // if the current reference is LESS THAN OR EQUAL TO the VersionRangeEnd.
            return currentReferenceAssemblyVersion >= frameworkFileReference.VersionRangeStart && currentReferenceAssemblyVersion <= frameworkFileReference.VersionRangeEnd;
        }

        /// <summary>
        /// Reads versions through the snapshot component's cache, keyed by path. On a miss it reads
        /// the file through IAssemblyVersionReader and stores the result, so later sets built for
        /// the same component reuse it.
        /// </summary>
        private AssemblyReferenceVersion GetCurrentlyReferencedVersionForAssemblyReference(AssemblyReferenceFile currentReference)
        {
            var referenceVersion = _snapshotComponent.CachedReferencedAssemblyVersionsByFilePath.TryGet(currentReference.Path);

            if (referenceVersion == null)
            {
                referenceVersion = ServiceLocator.Get<IAssemblyVersionReader>().ReadAssemblyVersion(currentReference.Path);
                _snapshotComponent.CachedReferencedAssemblyVersionsByFilePath[currentReference.Path] = referenceVersion;
            }

            return referenceVersion;
        }

        private TestFrameworkFileReference[] getTestFrameworkAssemblyFileReferences(TestFrameworkDescription[] applicableTestFrameworks)
        {
            // Flattens the priority assembly lists of all applicable frameworks; a framework with
            // a null list contributes nothing.
            return applicableTestFrameworks.SelectMany(
                f => f.PriorityFrameworkAssemblyFilePaths ?? new TestFrameworkFileReference[0]).ToArray();
        }

        /// <summary>
        /// Checks each direct reference on disk. Found ones are logged at detailed verbosity, and
        /// missing ones get a warning and are recorded. It then logs every adjusted direct
        /// reference.
        /// </summary>
        private void logAssemblyReferenceStatuses()
        {
            foreach (var assemblyReference in DirectAssemblyReferences)
            {
                if (assemblyReference.Path.Exists())
                {
                    Logger.LogLine(LogVerbosity.Detailed, $"Found referenced assembly: {assemblyReference}");
                }
                else
                {
                    Logger.LogLine($"Warning: Referenced assembly does not exist - {assemblyReference}");
                    MissingAssemblies.Add(assemblyReference.Path);
                }
            }

            Logger.LogLine("Adjusted assembly references for this project are as follows:");
            AdjustedDirectAssemblyReferences.Do(r => Logger.LogLine(r.ToString()));
        }
    }
}

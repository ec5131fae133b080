/*
 * Works out which compiled assemblies a test process for one component must reference, split into
 * explicit and implicit lists. The constructor resolves explicit dependencies first, leaving out
 * assemblies whose file names match implicit components. It then resolves implicit dependencies,
 * leaving out anything already chosen, and exposes both lists plus their concatenation.
 */
using nCrunch.Common.IO;
using System.Collections.Generic;
using System.Linq;

namespace nCrunch.Core.TestManagement
{
	public class TestProcessReferenceResolver
	{
		public TestProcessReferenceResolver(SnapshotComponent primaryComponent, FlattenedComponentDependencies componentDependencies)
		{
			var implicitDependencies = componentDependencies.GetImplicitDependencies();

			// The exclusion set matches by file name without extension, so an assembly with the
			// same name in a different folder is still excluded.
			var references = resolveCompiledAssembliesFromComponents(
				primaryComponent,
				componentDependencies.ExplicitDependencies,
				implicitDependencies
					.Select(c => c.LocalBuildOutput.CompiledAssemblyFilePath)
					.ToHashSet(new FileNameWithoutExtensionComparer()));
				
			this.ExplicitReferences = references.ToArray();

			this.ImplicitReferences = resolveCompiledAssembliesFromComponents(
					primaryComponent,
					implicitDependencies,
					references.ToHashSet(new FileNameWithoutExtensionComparer()))
				.ToArray();

			this.AllReferences = this.ExplicitReferences.Concat(this.ImplicitReferences).ToArray();
		}

		private HashSet<FilePath> resolveCompiledAssembliesFromComponents(SnapshotComponent primaryComponent, HashSet<SnapshotComponent> componentDependencies, HashSet<FilePath> excludedFiles)
		{
			var references = new HashSet<FilePath>();

			// First pass: each dependency's own output except the primary's is taken, and is also
			// blocked from being added again by the reference pass below.
			foreach (var component in componentDependencies)
			{
				if (component != primaryComponent)
				{
					references.Add(component.LocalBuildOutput.CompiledAssemblyFilePath);
					// This adds to the caller's set, but the constructor always passes a freshly
					// built one.
					excludedFiles.Add(component.LocalBuildOutput.CompiledAssemblyFilePath);
				}
			}
			
			// Second pass includes the primary component. Each reference is first mapped to the
			// assembly used at runtime, then checked against the exclusions.
			foreach (var component in componentDependencies)
			{
				foreach (var assemblyReference in component.LocalBuildOutput.DirectAndIndirectAssemblyReferencesAdjustedByBuildOutput)
				{
					var actualAssemblyReference = component.PlatformType.GetRuntimeAssemblyReference(component, assemblyReference);

					if (!excludedFiles.Contains(actualAssemblyReference))
					{
						references.Add(actualAssemblyReference);
						excludedFiles.Add(actualAssemblyReference);
					}
				}
			}

			// The primary's own output can come back through another component's references, so it
			// is removed at the end.
			references.Remove(primaryComponent.LocalBuildOutput.CompiledAssemblyFilePath);

			if (primaryComponent.CopyReferencedAssembliesToWorkspaceDuringBuild)
				references = alignReferencedAssembliesWithFilesAlreadyInWorkspace(
					primaryComponent.LocalBuildOutput.BuildOutputDirectory,
					references,
					primaryComponent.LocalBuildOutput.ApplicableTestFrameworkAssemblyFilePaths);

			return references;
		}

		public FilePath[] AllReferences { get; }
		public FilePath[] ExplicitReferences { get; }
		public FilePath[] ImplicitReferences { get; }
		
		private HashSet<FilePath> alignReferencedAssembliesWithFilesAlreadyInWorkspace(DirectoryPath workspaceOutputDir, HashSet<FilePath> assemblies, IEnumerable<FilePath> applicableTestFrameworkAssemblyFilePaths)
		{
			var result = new HashSet<FilePath>();
			var testAssemblies = applicableTestFrameworkAssemblyFilePaths.ToHashSet(new FileNameWithoutExtensionComparer());

			foreach (var assembly in assemblies)
			{
				if (testAssemblies.Contains(assembly))
				{
					result.Add(assembly);
				}
				else
				{
					// For example, lib/Foo.dll becomes Foo.dll inside the workspace output folder,
					// but only if that file exists there.
					var assemblyWithWorkspacePath = assembly.ChangeDirectory(workspaceOutputDir);

					result.Add(assemblyWithWorkspacePath.Exists() ? assemblyWithWorkspacePath : assembly);
				}
			}

			return result;
		}
	}
}

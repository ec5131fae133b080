/*
 * Takes the union of a component's member file paths and assembly reference paths, drops nulls,
 * adds the project file path after that filter, and returns
 * DirectoryPath.GetUniqueListOfTopLevelDirectories for the result.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common.IO;
using nCrunch.Core;
using nCrunch.Core.ProjectItems;

namespace nCrunch.Client.Synchronisation
{
	public static class ComponentWatchedDirectoriesResolver
	{
		public static IList<DirectoryPath> GetDirectoryPathsToWatchForComponent(SnapshotComponent component )
		{
			var nonNullListOfFilePaths =
				component.Members.Select(x => x.FilePath).Union(component.AssemblyReferences.Select(r => r.File.Path))
					.Where(x => x != null).ToList();

			nonNullListOfFilePaths.Add(component.ProjFilePath);

			return DirectoryPath.GetUniqueListOfTopLevelDirectories(nonNullListOfFilePaths);
		}
	}
}

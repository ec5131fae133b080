/*
 * Picks the directories to watch for a component. It takes the folders of its member files,
 * assembly reference files and project file, keeps only those that exist, and drops any folder
 * whose ancestor is also in the set. This relies on each watcher including subdirectories.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common.IO;
using nCrunch.Core;

namespace nCrunch.VSAddIn.Synchronisation
{
    public static class ComponentWatchedDirectoriesResolver
    {
        public static IList<DirectoryPath> GetDirectoryPathsToWatchForComponent(SnapshotComponent component)
        {
            var pathsForMembers = component.Members.Select(m => m.FilePath);
            var pathsForAssemblyReferences = component.AssemblyReferences.Select(r => r.File.Path);

            // Union also removes duplicate file paths, and null paths are filtered out.
            var interestingFilePaths = pathsForMembers.Union(pathsForAssemblyReferences).Where(p => p != null).ToList();

            interestingFilePaths.Add(component.ProjFilePath);

            var interestingDirectoryPaths = interestingFilePaths.Select(p => p.Directory).Distinct()
                .Where(d => d.Exists()).ToHashSet();

            var interestingDirectoryPathsWithoutParentConfusion = new List<DirectoryPath>();

            // A candidate is dropped when any directory returned by GetAllParentDirectories is
            // itself in the set. For example, with {C:\a, C:\a\b, C:\c}, C:\a\b is covered by
            // C:\a, so the result is C:\a and C:\c.
            foreach (var candidateDirectory in interestingDirectoryPaths.ToArray())
            {
                var otherDirectoryCoversThis = false;
                foreach (var candidateParentDirectory in candidateDirectory.GetAllParentDirectories())
                {
                    if (interestingDirectoryPaths.Contains(candidateParentDirectory))
                    {
                        otherDirectoryCoversThis = true;
                        break;
                    }
                }
                if (!otherDirectoryCoversThis)
                    interestingDirectoryPathsWithoutParentConfusion.Add(candidateDirectory);
            }

            return interestingDirectoryPathsWithoutParentConfusion;
        }
    }
}

using System.Collections.Generic;
using System.IO;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Core;
using nCrunch.Core.Grid;
using nCrunch.Core.Hashing;
using nCrunch.Core.ProjectItems;
using nCrunch.TestExecution;

namespace nCrunch.GridNode
{
    /// <summary>
    /// Moves a client's snapshot onto this node: every file of it (solution, projects, members,
    /// snapshot members and the referenced assemblies the client may send) is given its place in a
    /// stored snapshot directory (see SnapshotRebaseMappingInfo), keeping its path on the client.
    /// Members whose file is not there yet with the client's hash are listed as requiring data.
    /// </summary>
    public class NodeSnapshotManager : INodeSnapshotManager
    {
        public SnapshotRebaseMappingInfo AlignSnapshotWithNode(ISnapshot snapshot, GridClientDescription clientDescription, DirectoryPath[] nugetPackageDirectoriesOnClient, HashSet<MemberId> membersRequiringData)
        {
            var store = ServiceLocator.Get<INodeSnapshotStore>();
            var filesInSnapshot = snapshot.SnapshotComponents.SelectMany(c => c.Members).Select(m => new FileInSnapshot(m.FilePathOnClient ?? m.FilePath, m.Hash))
                .Concat(snapshot.Members.Select(m => new FileInSnapshot(m.FilePath, m.Hash))).ToList();
            var storedSnapshot = store.TryRetrieveExistingSnapshot(filesInSnapshot, clientDescription) ?? store.AllocateStoredSnapshot();
            var mappingInfo = new SnapshotRebaseMappingInfo(storedSnapshot);

            if (snapshot.SolutionFilePath != null)
                ((Snapshot)snapshot).SolutionFilePath = mappingInfo.GetPathOnNode(snapshot.SolutionFilePath);

            foreach (var component in snapshot.SnapshotComponents)
                AlignComponentWithNode(component, mappingInfo, snapshot, clientDescription, nugetPackageDirectoriesOnClient, membersRequiringData);

            return mappingInfo;
        }

        public void AlignComponentWithNode(SnapshotComponent component, SnapshotRebaseMappingInfo mappingInfo, ISnapshot snapshot, GridClientDescription clientDescription, DirectoryPath[] nugetPackageDirectoriesOnClient, HashSet<MemberId> membersRequiringData)
        {
            component.OriginalProjFilePathOnClient = component.OriginalProjFilePathOnClient ?? component.ProjFilePath;
            component.ProjFilePath = mappingInfo.GetPathOnNode(component.OriginalProjFilePathOnClient);
            if (component.SolutionFilePath != null)
                component.SolutionFilePath = snapshot.SolutionFilePath;

            // MembersByFilePath is keyed by the member's own path, so it is rebuilt.
            component.MembersByFilePath.Clear();
            foreach (var member in component.Members)
            {
                member.FilePathOnClient = member.FilePathOnClient ?? member.FilePath;
                member.FilePath = mappingInfo.GetPathOnNode(member.FilePathOnClient);
                component.MembersByFilePath[member.FilePath] = member;

                if (!hasFileWithHash(member.FilePath, member.Hash) && !ServiceLocator.Get<INodeSnapshotStore>().TryToScavengeFile(member.FilePath, member.Hash))
                    membersRequiringData.Add(member.Id);
            }

            foreach (var reference in component.AssemblyReferences.Where(r => r.File.IsGridTransferrableAssembly))
                reference.File.Path = mappingInfo.GetPathOnNode(reference.File.Path);
            // Project references name projects by path, which must match the rebased components.
            foreach (var reference in component.ProjectReferences)
                reference.File.Path = mappingInfo.GetPathOnNode(reference.File.Path);

            // The restore output the component carries is no member: the build reads it in the
            // project's directory, so it is put where it stands on the client.
            var projectDirectoryOnClient = component.OriginalProjFilePathOnClient.Directory;
            component.ProjectAssetsJson?.ToCompiler().WriteToWorkspace(projectDirectoryOnClient, component.ProjFilePath.Directory);
            component.NugetPropsFile?.WriteToDirectory(component.NugetPropsFile.FilePathOnClient.Directory.Rebase(projectDirectoryOnClient, component.ProjFilePath.Directory));
            component.NugetTargetsFile?.WriteToDirectory(component.NugetTargetsFile.FilePathOnClient.Directory.Rebase(projectDirectoryOnClient, component.ProjFilePath.Directory));
        }

        public bool CanAlignComponentWithSnapshotBase(SnapshotComponent component, SnapshotRebaseMappingInfo mappingInfo)
        {
            return (component.OriginalProjFilePathOnClient ?? component.ProjFilePath) != null;
        }

        internal static bool hasFileWithHash(FilePath file, Hash hash)
        {
            try
            {
                return file.Exists() && hash != null && ServiceLocator.Get<IHashCache>().GetHashForFile(file) == hash;
            }
            catch (IOException)
            {
                return false;
            }
        }
    }
}

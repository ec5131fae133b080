/*
 * Holds a client's snapshot on the node and tracks what the client still has to send. The
 * constructor has the snapshot manager align the snapshot, rewrites member paths to node paths,
 * and records missing members, assemblies and packages. AddComponent and RemoveComponent keep the
 * snapshot in step with later changes. The DataReceived methods take items out of the pending sets
 * as data arrives, and DataFromClientIsRequired turns false once all five sets are empty.
 * getPathOnClient reverses the mapping for rebased assemblies and build messages.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Compiler;
using nCrunch.Core;
using nCrunch.Core.Grid;
using nCrunch.Core.Grid.Messages;
using nCrunch.Core.ProjectItems;
using nCrunch.TestExecution;

namespace nCrunch.GridNode
{
    /// <summary>
    /// A client's snapshot as this node holds it: aligned with the node on creation, then kept in
    /// step with the components the client adds and removes, while it lists the files the node
    /// still needs from the client (members, snapshot members, referenced assemblies and the files
    /// of NuGet packages the node's own package cache lacks).
    /// </summary>
    public class NodeSnapshot : INodeSnapshot
    {
        private readonly GridClientDescription _clientDescription;
        /// <summary>
        /// Never null after construction. GetNugetFilePathOnNode searches these directories in
        /// order.
        /// </summary>
        private readonly DirectoryPath[] _nugetPackageDirectoriesOnClient;
        /// <summary>
        /// Returned by alignment and used for all later path translation, in both directions,
        /// within the stored snapshot directory.
        /// </summary>
        private readonly SnapshotRebaseMappingInfo _mappingInfo;
        /// <summary>
        /// Filled by PackageFilesIdentified. It maps each client file to its package so the file
        /// can be placed in the node's cache.
        /// </summary>
        private readonly Dictionary<FilePath, UserNugetPackageDependency> _packagesByFileOnClient = new Dictionary<FilePath, UserNugetPackageDependency>();
        /// <summary>
        /// Sizes the client reports through AdjustStoredSnapshotDataSize. Each entry is removed
        /// when that file's data arrives, and the sum of the rest is DataSizeExpected. A path with
        /// no reported size counts as zero.
        /// </summary>
        private readonly Dictionary<FilePath, long> _dataSizesByPathOnClient = new Dictionary<FilePath, long>();

        public NodeSnapshot(Snapshot snapshot, GridClientDescription clientDescription, DirectoryPath[] nugetPackageDirectoriesOnClient)
        {
            Snapshot = snapshot;
            _clientDescription = clientDescription;
            _nugetPackageDirectoriesOnClient = nugetPackageDirectoriesOnClient ?? new DirectoryPath[0];
            // The sets are created before alignment because AlignSnapshotWithNode is passed
            // MembersRequiringData and adds to it.
            MembersRequiringData = new HashSet<MemberId>();
            RebasedAssembliesRequiringDataByOriginalPath = new HashSet<FilePath>();
            SnapshotMembersRequiringDataByOriginalPath = new HashSet<FilePath>();
            NugetPackagesInUse = new HashSet<UserNugetPackageDependency>();
            PackageDependenciesRequiringData = new HashSet<UserNugetPackageDependency>();
            PackageDependencyFilesRequiringData = new HashSet<FilePath>();

            _mappingInfo = ServiceLocator.Get<INodeSnapshotManager>().AlignSnapshotWithNode(snapshot, clientDescription, _nugetPackageDirectoriesOnClient, MembersRequiringData);

            foreach (var member in snapshot.Members)
            {
                var filePathOnClient = member.FilePath;
                // Member paths are rewritten to node paths in place. The client path is kept only
                // in the pending set, so SnapshotMemberDataReceived can match it by the path the
                // client uses.
                member.FilePath = _mappingInfo.GetPathOnNode(filePathOnClient);
                // A member needs data when no file with its hash exists at its node path.
                if (!NodeSnapshotManager.hasFileWithHash(member.FilePath, member.Hash))
                    SnapshotMembersRequiringDataByOriginalPath.Add(filePathOnClient);
            }

            foreach (var component in snapshot.SnapshotComponents)
                noteRequirementsOfComponent(component);

            // Runs once after all components are noted. AddComponent and RemoveComponent repeat it
            // whenever the set of components changes.
            ComponentDependencyResolver.RefreshAllComponentDependencies(snapshot.SnapshotComponents, new List<nCrunch.Core.ProjectItems.AssemblyReference>());
        }

        public ISnapshot Snapshot { get; private set; }

        public HashSet<UserNugetPackageDependency> NugetPackagesInUse { get; private set; }
        public HashSet<MemberId> MembersRequiringData { get; private set; }
        public HashSet<FilePath> RebasedAssembliesRequiringDataByOriginalPath { get; private set; }
        public HashSet<FilePath> SnapshotMembersRequiringDataByOriginalPath { get; private set; }
        public HashSet<UserNugetPackageDependency> PackageDependenciesRequiringData { get; private set; }
        public HashSet<FilePath> PackageDependencyFilesRequiringData { get; private set; }

        /// <summary>
        /// True while any of the five pending sets has entries. The size map is not consulted.
        /// </summary>
        public bool DataFromClientIsRequired => MembersRequiringData.Count > 0 || RebasedAssembliesRequiringDataByOriginalPath.Count > 0 || SnapshotMembersRequiringDataByOriginalPath.Count > 0 || PackageDependenciesRequiringData.Count > 0 || PackageDependencyFilesRequiringData.Count > 0;

        /// <summary>
        /// Bytes still expected from the client, as it described them.
        /// </summary>
        public long DataSizeExpected => _dataSizesByPathOnClient.Values.Sum();

        private void noteRequirementsOfComponent(SnapshotComponent component)
        {
            // Only grid-transferrable assemblies are checked. Their paths are already node paths
            // here, so a missing one is recorded under its client path, which is the path
            // AssemblyDataReceived removes.
            foreach (var reference in component.AssemblyReferences.Where(r => r.File.IsGridTransferrableAssembly))
                if (!NodeSnapshotManager.hasFileWithHash(reference.File.Path, reference.Hash))
                    RebasedAssembliesRequiringDataByOriginalPath.Add(getPathOnClient(reference.File.Path));

            // A package is checked against the node's cache only the first time it is seen,
            // because Add returns false for repeats. A package shared by several components is
            // therefore requested once. A null dependency list is treated as empty.
            foreach (var package in component.UserNugetPackageDependencies ?? new List<UserNugetPackageDependency>())
                if (NugetPackagesInUse.Add(package) && !UserNugetPackageDependency.GetFromCache(package.PackageName, package.PackageVersion).Exists)
                    PackageDependenciesRequiringData.Add(package);
        }

        /// <summary>
        /// The reverse of the mapping: the path on the client of a file in the stored snapshot.
        /// </summary>
        private FilePath getPathOnClient(FilePath pathOnNode)
        {
            // The first directory under the stored snapshot directory stands for the client's
            // root. The path must lie below such a directory; with no '/' in the relative path,
            // Substring throws.
            var relative = pathOnNode.MakeRelativeTo(_mappingInfo.StoredSnapshot.Directory).Replace('\\', '/');
            var rootEnd = relative.IndexOf('/');
            var rootName = relative.Substring(0, rootEnd);
            // Example: under stored directory S, S/c/src/a.cs gives relative "c/src/a.cs" and root
            // "c", a single letter, so the result is c:\src\a.cs. S/home/u/a.cs gives root "home",
            // so the result is /home/u/a.cs.
            return FilePath.FromAbsolutePath(rootName.Length == 1 && char.IsLetter(rootName[0]) ? rootName + ":\\" + relative.Substring(rootEnd + 1).Replace('/', '\\') : "/" + relative);
        }

        public void StopUsingSnapshot()
        {
            ServiceLocator.Get<INodeSnapshotStore>().StoreSnapshot(_mappingInfo.StoredSnapshot);
        }

        /// <summary>
        /// Build messages name files on the node; the client knows them by its own paths.
        /// </summary>
        public void RebaseBuildErrorAndWarnings(SnapshotComponent component)
        {
            var buildOutput = component.LocalBuildOutput;
            if (buildOutput == null)
                return;

            foreach (var message in buildOutput.BuildErrors.Concat(buildOutput.BuildWarnings))
            {
                // Only paths inside the stored snapshot directory are mapped back; any other path
                // keeps its value.
                if (message.FilePath != null && message.FilePath.IsContainedInDirectory(_mappingInfo.StoredSnapshot.Directory))
                    message.FilePath = getPathOnClient(message.FilePath);
                if (message.ProjectFilePath != null && message.ProjectFilePath.IsContainedInDirectory(_mappingInfo.StoredSnapshot.Directory))
                    message.ProjectFilePath = getPathOnClient(message.ProjectFilePath);
            }
        }

        public bool CanAddComponent(SnapshotComponent component)
        {
            return ServiceLocator.Get<INodeSnapshotManager>().CanAlignComponentWithSnapshotBase(component, _mappingInfo);
        }

        public void AddComponent(SnapshotComponent component, int snapshotVersion)
        {
            // noteRequirementsOfComponent treats reference paths as node paths, so it runs after
            // alignment.
            ServiceLocator.Get<INodeSnapshotManager>().AlignComponentWithNode(component, _mappingInfo, Snapshot, _clientDescription, _nugetPackageDirectoriesOnClient, MembersRequiringData);
            noteRequirementsOfComponent(component);

            // A component with the same identity is replaced rather than added a second time.
            var existingComponent = Snapshot.SnapshotComponents.FirstOrDefault(c => c.IsSameComponentAs(component));
            if (existingComponent != null)
                ((Snapshot)Snapshot).RemoveSnapshotComponent(existingComponent);

            ((Snapshot)Snapshot).AddSnapshotComponent(component);
            ComponentDependencyResolver.RefreshAllComponentDependencies(Snapshot.SnapshotComponents, new List<nCrunch.Core.ProjectItems.AssemblyReference>());
            Snapshot.Version = snapshotVersion;
        }

        public void RemoveComponent(ComponentUniqueName componentName, int snapshotVersion)
        {
            // For an unknown name the components are unchanged, but the version is still taken
            // from the client.
            var component = Snapshot.SnapshotComponents.FirstOrDefault(c => c.UniqueName == componentName);
            if (component != null)
            {
                ((Snapshot)Snapshot).RemoveSnapshotComponent(component);
                ComponentDependencyResolver.RefreshAllComponentDependencies(Snapshot.SnapshotComponents, new List<nCrunch.Core.ProjectItems.AssemblyReference>());
            }

            Snapshot.Version = snapshotVersion;
        }

        public void MemberDataReceived(MemberId memberId)
        {
            MembersRequiringData.Remove(memberId);
            // If no component has the member, its size entry is left as it is.
            var member = GetComponentMemberInSnapshot(memberId);
            if (member != null)
                _dataSizesByPathOnClient.Remove(member.FilePathOnClient);
        }

        public void AssemblyDataReceived(FilePath originalAssemblyFilePath)
        {
            // Removing a path that is not present does nothing, so repeated notices for the same
            // file are harmless. The same holds for the two methods below.
            RebasedAssembliesRequiringDataByOriginalPath.Remove(originalAssemblyFilePath);
            _dataSizesByPathOnClient.Remove(originalAssemblyFilePath);
        }

        public void SnapshotMemberDataReceived(FilePath originalFilePathOnClient)
        {
            SnapshotMembersRequiringDataByOriginalPath.Remove(originalFilePathOnClient);
            _dataSizesByPathOnClient.Remove(originalFilePathOnClient);
        }

        public void NugetFileDataReceived(FilePath originalFilePathOnClient)
        {
            PackageDependencyFilesRequiringData.Remove(originalFilePathOnClient);
            _dataSizesByPathOnClient.Remove(originalFilePathOnClient);
        }

        public SnapshotComponentMember GetComponentMemberInSnapshot(MemberId memberId)
        {
            return Snapshot.SnapshotComponents.SelectMany(c => c.Members).FirstOrDefault(m => m.Id == memberId);
        }

        public FilePath GetRebasedReferencedAssemblyFilePath(FilePath originalFilePath)
        {
            return _mappingInfo.GetPathOnNode(originalFilePath);
        }

        public FilePath GetRebasedSnapshotMemberFilePath(FilePath originalFilePath)
        {
            return _mappingInfo.GetPathOnNode(originalFilePath);
        }

        /// <summary>
        /// A package file goes to the same place in the node's package cache as it has in the
        /// client's.
        /// </summary>
        public FilePath GetNugetFilePathOnNode(FilePath originalFilePathOnClient)
        {
            UserNugetPackageDependency package;
            // Files not named by PackageFilesIdentified get null.
            if (!_packagesByFileOnClient.TryGetValue(originalFilePathOnClient, out package))
                return null;

            DirectoryPath packageDirectoryOnNode;
            // The out parameter gives the package's directory in the node's cache. The return
            // value is not used here.
            UserNugetPackageDependency.GetFromCache(package.PackageName, package.PackageVersion, out packageDirectoryOnNode);
            // The first client directory that contains the file wins. Example: for package Foo
            // 1.2.0 and client directory P, the file P/foo/1.2.0/lib/x.dll maps to lib/x.dll under
            // the node's package directory.
            var packageDirectoryOnClient = _nugetPackageDirectoriesOnClient
                .Select(d => d.GetDirectory(package.PackageName.ToLowerInvariant()).GetDirectory(package.PackageVersion.ToLowerInvariant()))
                .FirstOrDefault(originalFilePathOnClient.IsContainedInDirectory);
            return packageDirectoryOnClient == null ? null : originalFilePathOnClient.Rebase(packageDirectoryOnClient, packageDirectoryOnNode);
        }

        public void AdjustStoredSnapshotDataSize(Dictionary<FilePath, long> newFileDataSizesByPathOnClient)
        {
            // A later size for the same path overwrites the earlier one. Paths missing from the
            // argument keep their sizes.
            foreach (var size in newFileDataSizesByPathOnClient)
                _dataSizesByPathOnClient[size.Key] = size.Value;
        }

        public void PackageFilesIdentified(List<NugetPackageWithFiles> packageFiles)
        {
            foreach (var package in packageFiles)
            {
                // A package whose files are now known stops being pending as a whole. Its files
                // become pending one by one instead, so DataFromClientIsRequired stays true until
                // each file's data arrives.
                PackageDependenciesRequiringData.Remove(package.Package);
                foreach (var file in package.Files)
                {
                    _packagesByFileOnClient[file] = package.Package;
                    PackageDependencyFilesRequiringData.Add(file);
                }
            }
        }
    }
}

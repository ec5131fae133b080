using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.TestExecution;

namespace nCrunch.Compiler.Workspacing
{
    /// <summary>
    /// The directory a component is built in: copies of its files and referenced assemblies, laid
    /// out as on the client, with the paths mapped both ways and what went wrong setting it up.
    /// The engine counts the builds and tests using each workspace (ToBeDeleted once it is to go).
    /// </summary>
    [Serializable]
    public class Workspace
    {
        public DirectoryPath Path { get; set; }
        public DirectoryPath ReferencedAssemblyStorageDirectory { get; set; }
        public DirectoryPath ProjectBaseDirectory { get; set; }

        /// <summary>
        /// Where the project base can be browsed to from the client: the project base itself unless
        /// the workspace lies on another machine that sets its network path.
        /// </summary>
        public DirectoryPath NetworkAccessibleProjectBaseDirectory
        {
            get { return _networkAccessibleProjectBaseDirectory ?? ProjectBaseDirectory; }
            set { _networkAccessibleProjectBaseDirectory = value; }
        }
        private DirectoryPath _networkAccessibleProjectBaseDirectory;

        public DirectoryPath SourceProjectBasePath { get; set; }
        public DirectoryPath SolutionDirectory { get; set; }
        public ComponentUniqueName ComponentUniqueName { get; set; }
        public string GridClientId { get; set; }
        public bool ToBeDeleted { get; set; }
        public Dictionary<FilePath, FilePath> OriginalClientMemberFilePathsByWorkspaceFilePath { get; set; }
        public Dictionary<MemberId, WorkspaceMember> MembersBySnapshotComponentMemberId { get; set; }
        public Dictionary<FilePath, WorkspaceAssemblyReference> AssemblyReferencesByOriginalPath { get; set; }
        public List<WorkspaceError> Errors { get; set; }
        public override string ToString() { return Path == null ? string.Empty : Path.ToString(); }
    }

    [Serializable]
    public class WorkspaceError
    {
        public string Message { get; set; }
        public override string ToString() { return Message; }
    }

    [Serializable]
    public class WorkspaceMember
    {
        public FilePath PhysicalFilePath { get; set; }
        public MemberId SnapshotComponentMemberId { get; set; }
        public int SnapshotComponentMemberVersion { get; set; }
    }

    [Serializable]
    public class WorkspaceAssemblyReference
    {
        public FilePath OriginalFilePath { get; set; }
        public FilePath FilePathInWorkspace { get; set; }
        public int Version { get; set; }
        public bool IsIndirectReference { get; set; }
        public bool IsBCLRedirectedReference { get; set; }
    }
}

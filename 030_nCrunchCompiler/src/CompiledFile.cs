using System;
using nCrunch.Common.IO;
using nCrunch.TestExecution;

namespace nCrunch.Compiler
{
    /// <summary>
    /// A code file a build compiled, under its paths on the client, in the snapshot and in the
    /// workspace, with the snapshot member and member version the build saw (the version the
    /// line numbers of the build's coverage mapping assume).
    /// </summary>
    [Serializable]
    public class CompiledFile
    {
        public MemberId SnapshotComponentMemberId { get; set; }
        public int SnapshotComponentMemberVersion { get; set; }
        public FilePath OriginalFilePath { get; set; }
        public FilePath FilePathOnClient { get; set; }
        public FilePath WorkspaceFilePath { get; set; }
    }
}

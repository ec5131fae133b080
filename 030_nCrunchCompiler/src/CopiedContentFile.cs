using System;
using nCrunch.Common.IO;

namespace nCrunch.Compiler
{
    /// <summary>
    /// A file the build copies into its output: where it comes from and where it goes. The file's
    /// path on the client is set when the source is a workspace copy of a client file.
    /// </summary>
    [Serializable]
    public class CopiedContentFile
    {
        public CopiedContentFile(FilePath copySourceLocation, FilePath copyTargetLocation)
        {
            CopySourceLocation = copySourceLocation;
            CopyTargetLocation = copyTargetLocation;
        }

        public FilePath CopySourceLocation { get; private set; }

        public FilePath CopyTargetLocation { get; private set; }

        public FilePath OriginalFilePathOnClient { get; set; }

        public override string ToString()
        {
            return CopySourceLocation + " -> " + CopyTargetLocation;
        }
    }
}

/*
 * Writes an MSBuild message that prints, for each item, its full path, TargetPath and the output
 * directory joined by '|', then parses those lines back into source and target file pairs for the
 * result handler. WriteToBuildQuery must add its task to the script before the build runs, because
 * ParseResultsFromBuildOutput only reads that build's output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using nCrunch.Common.IO;

namespace nCrunch.Compiler.BuildDataExtraction
{
    /// <summary>
    /// Asks for the files of an item type that the build copies to its output, each with the
    /// TargetPath it is copied to (relative to the project's output directory).
    /// </summary>
    public class CopiedFilesQueryElement : IBuildQueryElement
    {
        private readonly Action<IList<CopiedContentFile>> _resultHandler;
        private readonly string _itemName;
        private readonly DirectoryPath _projectDirectory;

        public CopiedFilesQueryElement(Action<IList<CopiedContentFile>> resultHandler, string itemName, DirectoryPath projectDirectory)
        {
            _resultHandler = resultHandler;
            _itemName = itemName;
            _projectDirectory = projectDirectory;
        }

        /// <summary>
        /// The %(...) metadata batches the message over the items, printing one line per item.
        /// </summary>
        public void WriteToBuildQuery(StringBuilder buildScript)
        {
            buildScript.AppendLine(BuildQueryMessage.BuildMessageTask(_itemName, "%(" + _itemName + ".FullPath)|%(" + _itemName + ".TargetPath)|$(OutDir)"));
        }

        public void ParseResultsFromBuildOutput(IList<string> buildOutput)
        {
            var files = new List<CopiedContentFile>();
            foreach (var value in BuildQueryMessage.FindValues(buildOutput, _itemName))
            {
                var parts = value.Split('|');
                // Lines without a source or target are skipped, while an empty OutDir still leaves
                // three parts.
                if (parts.Length < 3 || parts[0].Length == 0 || parts[1].Length == 0)
                    continue;

                // An empty OutDir falls back to the project directory itself. For example,
                // "bin\Debug\" is taken from the project directory, and a TargetPath of "x.txt" is
                // then taken from that folder.
                var outputDirectory = DirectoryPath.FromAbsoluteOrRelativePath(parts[2].Length > 0 ? parts[2] : ".", _projectDirectory);
                files.Add(new CopiedContentFile(FilePath.FromAbsoluteOrRelativePath(parts[0], _projectDirectory), FilePath.FromAbsoluteOrRelativePath(parts[1], outputDirectory)));
            }

            // An identical pair printed twice is kept once. The handler is called even when no
            // line matched, with an empty list.
            _resultHandler(files.Distinct(new CopiedContentFileComparer()).ToList());
        }

        private class CopiedContentFileComparer : IEqualityComparer<CopiedContentFile>
        {
            public bool Equals(CopiedContentFile x, CopiedContentFile y)
            {
                return x.CopySourceLocation == y.CopySourceLocation && x.CopyTargetLocation == y.CopyTargetLocation;
            }

            public int GetHashCode(CopiedContentFile obj)
            {
                // Equal pairs always share a target, so hashing only the target keeps them in one
                // bucket.
                return obj.CopyTargetLocation.GetHashCode();
            }
        }
    }
}

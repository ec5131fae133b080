using System;
using nCrunch.Common.IO;

namespace nCrunch.Compiler
{
    /// <summary>
    /// A file imported by a project whose content is held in memory (for example a shared
    /// project's items), written out beside the workspace copy of the project before it builds.
    /// </summary>
    [Serializable]
    public class InMemoryBuildImport
    {
        public InMemoryBuildImport(FilePath importFilePath, string xml)
        {
            ImportFilePath = importFilePath;
            Xml = xml;
        }

        public FilePath ImportFilePath { get; set; }

        public string Xml { get; private set; }

        /// <summary>
        /// Writes the content to the given path (the import's place in a workspace).
        /// </summary>
        public void WriteToDisk(FilePath filePath)
        {
            filePath.Directory.EnsureExists();
            filePath.WriteContent(Xml);
        }
    }
}

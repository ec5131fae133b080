/*
 * Pairs a project file path with its BuildXml; both are set once in the constructor and are
 * read-only from outside.
 */
using nCrunch.Common.IO;
using nCrunch.Compiler;

namespace nCrunch.Client.Model.Persistence
{
    public class LoadedProject
    {
        public LoadedProject(FilePath projectFilePath, BuildXml projectXml)
        {
            ProjectXml = projectXml;
            ProjectFilePath = projectFilePath;
        }

        public FilePath ProjectFilePath { get; private set; }
        public BuildXml ProjectXml { get; private set; }
    }
}

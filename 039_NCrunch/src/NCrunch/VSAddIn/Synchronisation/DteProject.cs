/*
 * Holds three project facts: whether the project was loaded from a file, its project file path and
 * its XML. Each can only be assigned inside the class, through a private setter or set method.
 */
using nCrunch.Common.IO;
using nCrunch.Compiler;

namespace nCrunch.VSAddIn.Synchronisation
{
    public class DteProject
    {
        public bool IsLoadedFromFile { get; private set; }
        private void SetIsLoadedFromFile(bool value) { IsLoadedFromFile = value; }

        public FilePath ProjectFilePath { get; private set; }
        private void SetProjectFilePath(FilePath value) { ProjectFilePath = value; }

        public BuildXml ProjectXml { get; private set; }
        private void SetProjectXml(BuildXml value) { ProjectXml = value; }
    }
}

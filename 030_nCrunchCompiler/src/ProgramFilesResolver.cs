using System;

namespace nCrunch.Compiler
{
    /// <summary>
    /// Finds the Program Files folders of either bitness whichever bitness this process runs as.
    /// </summary>
    public static class ProgramFilesResolver
    {
        public static string GetX64ProgramFiles()
        {
            return Environment.GetEnvironmentVariable("ProgramW6432") ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        }

        public static string GetX86ProgramFiles()
        {
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            return string.IsNullOrEmpty(programFiles) ? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) : programFiles;
        }
    }
}

/*
 * Declares loading a solution file by path and listing its project files.
 */
using nCrunch.Common.IO;

namespace nCrunch.VSAddIn.Synchronisation
{
    public interface ISolutionFile
    {
        void LoadFile(FilePath solutionFilePath);
        FilePath[] ProjectFiles { get; }
    }
}

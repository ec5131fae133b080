/*
 * Exposes a solution's file path and the set of its project file paths.
 */
using System.Collections.Generic;
using nCrunch.Common.IO;

namespace nCrunch.VSAddIn.Synchronisation
{
    public interface ISolution
    {
        FilePath SolutionFilePath { get; }
        HashSet<FilePath> ProjectFilePaths { get; }
    }
}

/*
 * Groups a solution's extensionless file path with the list of its loaded projects; both are set
 * only in the constructor, and the list reference is stored as passed.
 */
using System.Collections.Generic;
using nCrunch.Compiler;
using nCrunch.Common.IO;

namespace nCrunch.Client.Model.Persistence
{
    public class LoadedSolution
    {
        public LoadedSolution(FilePath solutionExtensionlessFilePath, IList<LoadedProject> projectsInSolution)
        {
            ProjectsInSolution = projectsInSolution;
            SolutionExtensionlessFilePath = solutionExtensionlessFilePath;
        }

        public FilePath SolutionExtensionlessFilePath { get; private set; }
        public IList<LoadedProject> ProjectsInSolution { get; private set; }
    }
}

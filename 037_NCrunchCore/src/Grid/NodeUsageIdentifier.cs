using System;
using nCrunch.Common.IO;

namespace nCrunch.Core.Grid
{
    /// <summary>
    /// Names the client solution a grid node stores data for: the solution file and the client
    /// computer, taken when the client builds it.
    /// </summary>
    [Serializable]
    public class NodeUsageIdentifier
    {
        public NodeUsageIdentifier(FilePath solutionFilePath)
        {
            SolutionFilePath = solutionFilePath;
            ComputerName = Environment.MachineName;
        }

        public FilePath SolutionFilePath { get; private set; }

        public string ComputerName { get; private set; }

        public override string ToString()
        {
            return ComputerName + ": " + SolutionFilePath;
        }
    }
}

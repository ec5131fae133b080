/*
 * Shared event carrying the solution file path and the project paths present when the solution
 * opened. The solution path is normalized to end in a solution extension.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;

namespace nCrunch.Client.Model.ModelEvents
{
    public class DteSolutionOpenedEvent : SharedEvent
    {
        public DteSolutionOpenedEvent(FilePath solutionFilePath, FilePath[] initialProjectFilePaths)
        {
            var solutionFilePathText = solutionFilePath.AbsolutePath.ToLower();
            // The test runs on a lowercased copy, so App.SLNX is kept unchanged, while a path
            // ending in neither extension gets .sln appended in its original casing, so MySolution
            // becomes MySolution.sln.
            if (!solutionFilePathText.EndsWith(".sln") && !solutionFilePathText.EndsWith(".slnx"))
                solutionFilePath = FilePath.FromAbsolutePath(solutionFilePath.AbsolutePath + ".sln");

            SolutionFilePath = solutionFilePath;
            InitialProjectFilePaths = initialProjectFilePaths;
        }

        public FilePath SolutionFilePath { get; private set; }

        public FilePath[] InitialProjectFilePaths { get; private set; }

        protected override string GetEventSummary()
        {
            return SolutionFilePath.ToString();
        }
    }
}

/*
 * Announces an opened solution and its initial project paths, and makes sure the stored solution
 * path ends in .sln or .slnx.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;

namespace nCrunch.Client.Model.ModelEvents
{
    public class DteSolutionOpenedEvent : SharedEvent
    {
        public DteSolutionOpenedEvent( FilePath solutionFilePath, FilePath[] initialProjectFilePaths )
        {
            // The check ignores case because both sides are lowercased. For example, C:\a\Foo
            // becomes C:\a\Foo.sln, while Foo.SLNX is kept unchanged.
            if ( !solutionFilePath.AbsolutePath.ToLower().EndsWith(".sln") && !solutionFilePath.AbsolutePath.ToLower().EndsWith(".slnx") )
            {
                solutionFilePath = FilePath.FromAbsolutePath(solutionFilePath.AbsolutePath + ".sln");
            }

            SolutionFilePath = solutionFilePath;
            InitialProjectFilePaths = initialProjectFilePaths;
        }

        public FilePath SolutionFilePath
        {
            get;
            private set;
        }

        public FilePath[] InitialProjectFilePaths
        {
            get;
            private set;
        }

        protected override string GetEventSummary()
        {
            return SolutionFilePath.ToString();
        }
    }
}

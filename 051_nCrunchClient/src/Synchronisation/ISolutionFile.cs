/*
 * Loads a solution file, with an optional IDE version, and exposes project file paths afterwards.
 */
using nCrunch.Common.IO;
using nCrunch.Common;

namespace nCrunch.Client.Synchronisation
{
	public interface ISolutionFile
	{
		void LoadFile(FilePath solutionFilePath, IDEVersion? vsVersion);

		FilePath[] ProjectFiles { get; }
        
    }
}

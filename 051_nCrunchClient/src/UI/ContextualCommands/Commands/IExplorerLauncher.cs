/*
 * Opens a directory for browsing, given as a DirectoryPath rather than a string.
 */
using nCrunch.Common.IO;

namespace nCrunch.Client.UI.ContextualCommands.Commands
{
	public interface IExplorerLauncher
	{
		void BrowseDirectory(DirectoryPath directoryPath);
	}
}

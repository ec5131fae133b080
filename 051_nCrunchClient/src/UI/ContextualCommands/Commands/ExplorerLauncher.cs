/*
 * Opens a directory in the operating system shell by starting its absolute path with shell
 * execution enabled.
 */
using System.Diagnostics;
using nCrunch.Common.IO;

namespace nCrunch.Client.UI.ContextualCommands.Commands
{
    public class ExplorerLauncher : IExplorerLauncher
    {
        public void BrowseDirectory(DirectoryPath directoryPath)
        {
            Process.Start(new ProcessStartInfo(directoryPath.AbsolutePath) {UseShellExecute = true});
        }
    }
}

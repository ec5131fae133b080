/*
 * Opens a directory by passing its absolute path to Process.Start, so the operating system's shell
 * shows it.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Core;
using nCrunch.Core.ApplicationLayer;
using Point = System.Drawing.Point;

namespace nCrunch.VSAddIn.UI.ContextualCommands.Commands
{
	public class ExplorerLauncher : IExplorerLauncher
	{
		public void BrowseDirectory(DirectoryPath directoryPath) 
			=> Process.Start(directoryPath.AbsolutePath);
	}
}

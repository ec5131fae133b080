// Entry point of the stand-in Visual Studio host (see VsHost.cs):
//   NCrunchTestMode=1 xvfb-run -a mono bin/NCrunch.VsHost.exe <solution.sln>
// It opens the solution and shows the main window; its NCrunch button opens the add-in's menu (AddInMenu's pop-up
// copy of the command table), from which the tool windows, wizards and the licence window open.
using System;
using System.Windows.Forms;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.VSAddIn.UI;

namespace NCrunch.VsHost
{
	public static class VsHostProgram
	{
		[STAThread]
		public static int Main(string[] args)
		{
			if (args.Length != 1)
			{
				Console.WriteLine("Usage: NCrunch.VsHost.exe <solution.sln>");
				return 1;
			}

			var host = new VsHost();
			var menuButton = new Button { Text = "NCrunch", Dock = DockStyle.Top };
			menuButton.Click += (sender, e) => ServiceLocator.Get<IVsMenu>().ShowPopUp();
			host.MainWindow.Controls.Add(menuButton);
			host.Initialise();
			host.OpenSolution(FilePath.FromAbsolutePath(System.IO.Path.GetFullPath(args[0])));
			Application.Run(host.MainWindow);
			host.Terminate();
			return 0;
		}
	}
}

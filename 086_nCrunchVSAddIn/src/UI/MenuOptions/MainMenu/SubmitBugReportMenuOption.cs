/*
 * Main-menu entry that creates a new bug report window each time it is chosen and shows it, with
 * no setup when the menu is built.
 */
using System;
using System.ComponentModel.Design;
using System.Windows.Forms;
using NCrunch.VSAddIn;
using NCrunch.VSAddIn.UI;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
	public class SubmitBugReportMenuOption : IMainMenuOption
	{
		private CommandID _commandID;

		public void OnOptionSelected(object sender, EventArgs e)
		{
			var submitBugReportWindow = new SubmitBugReportWindow();
			// The window's owner is whatever top-level window has focus at the moment of
			// selection, wrapped as a native handle.
			submitBugReportWindow.Show(new Win32.NativeHandle(Win32.GetForegroundWindow()));
		}

		public void OnMainMenuCreated()
		{
		}

		public int GetMainMenuId
		{
			get { return 768; }
		}

		public CommandID CommandID
		{
            get { return _commandID;  }
			set { _commandID = value; }
		}

		public bool IsVisibleByDefault { get { return true; } }
		public bool IsEnabledByDefault { get { return true; } }
	}
}

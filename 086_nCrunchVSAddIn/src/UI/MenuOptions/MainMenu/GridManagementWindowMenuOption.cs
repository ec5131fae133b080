/*
 * Main-menu entry that shows the grid management tool window. The window frame is created once,
 * when the menu is built, and each selection shows that same frame.
 */
using System;
using System.ComponentModel.Design;
using nCrunch.Common;
using NCrunch.VSAddIn;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
	public class GridManagementWindowMenuOption : IMainMenuOption
	{
		private IVsWindowFrameWrapper _toolWindowFrame;
		private CommandID _commandID;

		/// <summary>
		/// OnMainMenuCreated must run before this is called, or _toolWindowFrame is still null when
		/// Show is called.
		/// </summary>
		public void OnOptionSelected(object sender, EventArgs e)
		{
			_toolWindowFrame.Show();
		}

		public void OnMainMenuCreated()
		{
			_toolWindowFrame = ServiceLocator.Get<IVsPackageServiceProvider>().CreateGridManagementToolWindow();
		}

		public int GetMainMenuId
		{
			get { return 544; }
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

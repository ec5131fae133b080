/*
 * Main-menu entry for the metrics tool window. OnMainMenuCreated creates the frame once through
 * the package service provider, and every later selection shows that stored frame.
 */
using System;
using System.ComponentModel.Design;
using nCrunch.Common;
using NCrunch.VSAddIn;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
	public class MetricsWindowMenuOption : IMainMenuOption
	{
		private IVsWindowFrameWrapper _toolWindowFrame;
		private CommandID _commandID;

		public void OnOptionSelected(object sender, EventArgs e)
		{
			// This depends on OnMainMenuCreated having already run, because _toolWindowFrame is
			// only assigned there.
			_toolWindowFrame.Show();
		}

		public void OnMainMenuCreated()
		{
			_toolWindowFrame = ServiceLocator.Get<IVsPackageServiceProvider>().CreateMetricsToolWindow();
		}

		public int GetMainMenuId
		{
			get { return 289; }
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

using System;
using System.ComponentModel.Design;
using nCrunch.Common;
using NCrunch.VSAddIn;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
	public class HotSpotsWindowMenuOption : IMainMenuOption
	{
		private IVsWindowFrameWrapper _toolWindowFrame;
		private CommandID _commandID;

		public void OnOptionSelected(object sender, EventArgs e)
		{
			_toolWindowFrame.Show();
		}

		public void OnMainMenuCreated()
		{
			_toolWindowFrame = ServiceLocator.Get<IVsPackageServiceProvider>().CreateHotSpotsWindow();
		}

		public int GetMainMenuId
		{
			get { return 560; }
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

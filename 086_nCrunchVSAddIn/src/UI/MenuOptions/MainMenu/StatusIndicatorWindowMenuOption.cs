using System;
using System.ComponentModel.Design;
using nCrunch.Common;
using NCrunch.VSAddIn;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
	public class StatusIndicatorWindowMenuOption : IMainMenuOption
	{
		private IVsWindowFrameWrapper _statusIndicatorWindowFrame;
		private CommandID _commandID;

		/// <summary>
		/// Needs the frame created in OnMainMenuCreated; before that the field is null.
		/// </summary>
		public void OnOptionSelected(object sender, EventArgs e)
		{
			_statusIndicatorWindowFrame.Show();
		}

		/// <summary>
		/// The status indicator frame is created once here and reused on every later selection.
		/// </summary>
		public void OnMainMenuCreated()
		{
			_statusIndicatorWindowFrame = ServiceLocator.Get<IVsPackageServiceProvider>().CreateStatusIndicatorToolWindow();
		}

		public int GetMainMenuId
		{
			get { return 528; }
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

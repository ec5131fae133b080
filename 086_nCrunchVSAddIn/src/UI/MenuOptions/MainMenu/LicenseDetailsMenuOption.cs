/*
 * Main-menu entry that resolves the license check window from the service locator each time it is
 * chosen and shows it. Nothing is prepared when the menu is built, and the entry starts visible
 * and enabled.
 */
using System;
using System.ComponentModel.Design;
using nCrunch.Common;
using NCrunch.VSAddIn;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
	public class LicenseDetailsMenuOption : IMainMenuOption
	{
		private CommandID _commandID;

		public void OnOptionSelected(object sender, EventArgs e)
		{
			// Passes null as Show's single argument.
			ServiceLocator.Get<ILicenseCheckWindow>().Show(null);
		}

		public void OnMainMenuCreated()
		{
		}

		public int GetMainMenuId
		{
			get { return 1536; }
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

/*
 * Main-menu entry that opens a fixed web address through Process.Start, which hands the address to
 * the shell's default handler. It is visible and enabled from the start and needs no setup when
 * the menu is built.
 */
using System;
using System.ComponentModel.Design;
using System.Diagnostics;
using NCrunch.VSAddIn;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
	public class HelpMeMenuOption : IMainMenuOption
	{
		private CommandID _commandID;

		public void OnOptionSelected(object sender, EventArgs e)
		{
			Process.Start("http://www.ncrunch.net");
		}

		public void OnMainMenuCreated()
		{
		}

		public int GetMainMenuId
		{
			get { return 384; }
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

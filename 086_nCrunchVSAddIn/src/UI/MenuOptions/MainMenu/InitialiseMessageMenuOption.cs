/*
 * Main-menu entry with no behaviour: selecting it and building the menu both do nothing. It only
 * supplies its id, keeps whatever CommandID is assigned, and starts hidden and disabled.
 */
using System;
using System.ComponentModel.Design;
using NCrunch.VSAddIn;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
	public class InitialiseMessageMenuOption : IMainMenuOption
	{
		private CommandID _commandID;

		public void OnOptionSelected(object sender, EventArgs e)
		{
		}

		public void OnMainMenuCreated()
		{
		}

		public int GetMainMenuId
		{
			get { return 273; }
		}

		public CommandID CommandID
		{
            get { return _commandID;  }
			set { _commandID = value; }
		}

		public bool IsVisibleByDefault { get { return false; } }
		public bool IsEnabledByDefault { get { return false; } }
	}
}

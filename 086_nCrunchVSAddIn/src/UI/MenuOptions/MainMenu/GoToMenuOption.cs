/*
 * Abstract base that supplies shared CommandID storage to its subclasses. It also supplies
 * always-visible and always-enabled defaults and does nothing when the menu is created.
 */
using System.ComponentModel.Design;
using nCrunch.Common;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
	public abstract class GoToMenuOption
	{
		private CommandID _commandId;

		#region IMainMenuOption Members

		public void OnMainMenuCreated()
		{
		}

        public CommandID CommandID { get => _commandId; set => _commandId = value; }

        public bool IsVisibleByDefault => true;

        public bool IsEnabledByDefault => true;

        #endregion
	}
}

/*
 * Main menu command, id 1027, that opens the engine mode customisation window as a modal dialog
 * owned by the IDE main window. A new window is created on each selection, and nothing is set up
 * when the main menu is built.
 */
using System.ComponentModel.Design;
using NCrunch.VSAddIn.UI.Win32;
using nCrunch.Common;
using nCrunch.VSAddIn.UI.EngineModeCustomisation;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
	public class CustomiseEngineModesMenuOption : IMainMenuOption
	{
		private CommandID _commandId;

		#region IMainMenuOption Members

        public void OnOptionSelected(object sender, System.EventArgs e)
        {
            var window = new EngineModeCustomisationWindow();
            window.ShowDialog(new NativeHandle(ServiceLocator.Get<IAutomationIntegrator>().GetMainWindowHandle()));
        }

        public void OnMainMenuCreated()
        {
        }

        public int GetMainMenuId => 1027;

        public CommandID CommandID { get => _commandId; set => _commandId = value; }

        public bool IsVisibleByDefault => true;

        public bool IsEnabledByDefault => true;

        #endregion
    }
}

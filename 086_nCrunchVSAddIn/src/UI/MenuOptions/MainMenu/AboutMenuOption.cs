/*
 * Main menu command, id 320, that opens the About window as a modal dialog owned by the IDE main
 * window. It is visible and enabled by default and does nothing when the menu is built.
 */
using System.ComponentModel.Design;
using NCrunch.VSAddIn.UI.Win32;
using nCrunch.Common;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
    public class AboutMenuOption : IMainMenuOption
    {
        private CommandID _commandId;

        #region IMainMenuOption Members

        public void OnOptionSelected(object sender, System.EventArgs e)
        {
            var window = new AboutWindow();
            // Passing the IDE main window as owner parents the modal dialog to it.
            window.ShowDialog(new NativeHandle(ServiceLocator.Get<IAutomationIntegrator>().GetMainWindowHandle()));
        }

        public void OnMainMenuCreated()
        {
        }

        public int GetMainMenuId => 320;

        public CommandID CommandID { get => _commandId; set => _commandId = value; }

        public bool IsVisibleByDefault => true;

        public bool IsEnabledByDefault => true;

        #endregion
    }
}

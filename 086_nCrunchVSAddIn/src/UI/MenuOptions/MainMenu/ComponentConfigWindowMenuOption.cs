/*
 * Main menu command, id 304, that shows the component configuration tool window. The window
 * wrapper is created in OnMainMenuCreated and reused on each selection, so that method must run
 * before the option is selected.
 */
using System.ComponentModel.Design;
using System.Windows.Forms;
using nCrunch.Common;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
	public class ComponentConfigWindowMenuOption : IMainMenuOption
	{
		private IVsWindowFrameWrapper _vsToolWindow;
		private CommandID _commandId;

		#region IMainMenuOption Members

        public void OnOptionSelected(object sender, System.EventArgs e)
        {
            // Shows the one frame created at menu setup rather than creating a new one.
            _vsToolWindow.Show();
        }

        public void OnMainMenuCreated()
        {
            _vsToolWindow = ServiceLocator.Get<IVsPackageServiceProvider>().CreateComponentConfigToolWindow();
        }

        public int GetMainMenuId => 304;

        public CommandID CommandID { get => _commandId; set => _commandId = value; }

        public bool IsVisibleByDefault => true;

        public bool IsEnabledByDefault => true;

        #endregion
    }
}

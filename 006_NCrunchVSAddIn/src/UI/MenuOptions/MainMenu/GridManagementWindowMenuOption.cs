/*
 * Main menu command for the grid management tool window. The window frame is created once in
 * OnMainMenuCreated and shown again on each selection, so that method has to run before the first
 * selection.
 */
using System;
using System.ComponentModel.Design;
using nCrunch.Client;
using nCrunch.Common;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
    public class GridManagementWindowMenuOption : IMainMenuOption
    {
        /// <summary>
        /// Stays null until OnMainMenuCreated runs.
        /// </summary>
        private IVsWindowFrameWrapper _toolWindowFrame;

        public void OnOptionSelected(object sender, System.EventArgs e)
        {
            // Reuses the frame created at menu setup rather than creating a new window each time.
            _toolWindowFrame.Show();
        }

        public void OnMainMenuCreated()
        {
            _toolWindowFrame = ServiceLocator.Get<IPackageServiceProvider>().CreateGridManagementToolWindow();
        }

        public int GetMainMenuId
        {
            get { return 544; }
        }

        public CommandID CommandID { get; set; }

        public bool IsVisibleByDefault => true;
        public bool IsEnabledByDefault => true;
    }
}

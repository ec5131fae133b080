/*
 * Main menu command for the results tool window. The frame is created once when the menu is built
 * and shown on each selection, so OnMainMenuCreated must come before OnOptionSelected.
 */
using System;
using System.ComponentModel.Design;
using nCrunch.Client;
using nCrunch.Common;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
    public class ResultsToolWindowMenuOption : IMainMenuOption
    {
        /// <summary>
        /// Stays null until OnMainMenuCreated runs.
        /// </summary>
        private IVsWindowFrameWrapper _toolWindowFrame;

        public void OnOptionSelected(object sender, EventArgs e)
        {
            // Shows the frame created at menu setup.
            _toolWindowFrame.Show();
        }

        public void OnMainMenuCreated()
        {
            _toolWindowFrame = ServiceLocator.Get<IPackageServiceProvider>().CreateResultsToolWindow();
        }

        public int GetMainMenuId
        {
            get { return 257; }
        }

        public CommandID CommandID { get; set; }

        public bool IsVisibleByDefault => true;
        public bool IsEnabledByDefault => true;
    }
}

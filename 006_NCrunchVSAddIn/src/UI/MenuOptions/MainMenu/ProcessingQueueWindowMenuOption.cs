/*
 * Main menu command for the processing queue tool window. The frame is created once when the menu
 * is built and shown again on each selection, so OnMainMenuCreated must run first.
 */
using System.ComponentModel.Design;
using nCrunch.Client;
using nCrunch.Common;
using System;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
    public class ProcessingQueueWindowMenuOption : IMainMenuOption
    {
        /// <summary>
        /// Stays null until OnMainMenuCreated runs.
        /// </summary>
        private IVsWindowFrameWrapper _toolWindowFrame;

        public void OnOptionSelected(object sender, System.EventArgs e)
        {
            // Shows the frame created at menu setup.
            _toolWindowFrame.Show();
        }

        public void OnMainMenuCreated()
        {
            _toolWindowFrame = ServiceLocator.Get<IPackageServiceProvider>().CreateProcessingQueueToolWindow();
        }

        public int GetMainMenuId
        {
            get { return 288; }
        }

        public CommandID CommandID { get; set; }

        public bool IsVisibleByDefault => true;
        public bool IsEnabledByDefault => true;
    }
}

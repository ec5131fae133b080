/*
 * Main menu command for the metrics tool window. The frame is created once in OnMainMenuCreated
 * and shown on each selection, so setup must come before the first selection.
 */
using System;
using System.ComponentModel.Design;
using nCrunch.Client;
using nCrunch.Common;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
    public class MetricsWindowMenuOption : IMainMenuOption
    {
        /// <summary>
        /// Stays null until OnMainMenuCreated runs.
        /// </summary>
        IVsWindowFrameWrapper _toolWindowFrame;

        public void OnOptionSelected(object sender, EventArgs e)
        {
            // Shows the frame created at menu setup.
            _toolWindowFrame.Show();
        }
        
        public void OnMainMenuCreated()
        {
            _toolWindowFrame = ServiceLocator.Get<IPackageServiceProvider>().CreateMetricsToolWindow();
        }

        public int GetMainMenuId
        {
            get { return 289; }
        }

        public CommandID CommandID { get; set; }

        public bool IsVisibleByDefault => true;
        public bool IsEnabledByDefault => true;
    }
}

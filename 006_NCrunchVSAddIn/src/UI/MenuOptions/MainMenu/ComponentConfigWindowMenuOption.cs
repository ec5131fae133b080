/*
 * Main-menu entry that shows the component configuration tool window. The window frame is created
 * once, through the package service provider, when the main menu is built. OnMainMenuCreated must
 * therefore run before the option can be selected.
 */
using System;
using System.ComponentModel.Design;
using nCrunch.Client;
using nCrunch.Common;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
    public class ComponentConfigWindowMenuOption : IMainMenuOption
    {
        private IVsWindowFrameWrapper _toolWindowFrame;

        public void OnOptionSelected(object sender, EventArgs e)
        {
            _toolWindowFrame.Show();
        }

        public void OnMainMenuCreated()
        {
            _toolWindowFrame = ServiceLocator.Get<IPackageServiceProvider>().CreateComponentConfigToolWindow();
        }

        public int GetMainMenuId => 304;

        public CommandID CommandID { get; set; }
        public bool IsVisibleByDefault => true;
        public bool IsEnabledByDefault => true;
    }
}

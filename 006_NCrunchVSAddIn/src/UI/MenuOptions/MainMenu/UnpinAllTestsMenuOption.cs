/*
 * Main menu command that unpins every test in the model data store. The work runs inside an action
 * queued on the engine, and the command needs no setup when the menu is built.
 */
using System;
using System.ComponentModel.Design;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using nCrunch.Client.UI;
using nCrunch.Common;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
    public class UnpinAllTestsMenuOption : IMainMenuOption
    {
        public void OnOptionSelected(object sender, System.EventArgs e)
        {
            // Queued on the engine; the test list is read when the action runs, so tests added
            // before then are included.
            EngineActionRequester.QueueCodeWithinEngine(() =>
                new ModelTestPinner().UnpinTests(ServiceLocator.Get<IModelDataStore>().AllTests));
        }

        public void OnMainMenuCreated()
        {
        }

        public int GetMainMenuId
        {
            get { return 372; }
        }

        public CommandID CommandID { get; set; }

        public bool IsVisibleByDefault => true;
        public bool IsEnabledByDefault => true;
    }
}

/*
 * Main menu command that clears the coverage test filter by publishing a
 * CoverageFilterChangedEvent with null. The same class also listens to that event and enables
 * itself only while a filter with at least one test is active. As a result, choosing it disables
 * the command again when its own event comes back.
 */
using System.ComponentModel.Design;
using System.Linq;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Threading;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
    public class StopShowingCoverageForSpecificTestsOnlyMenuOption : IMainMenuOption
    {
        public void OnOptionSelected(object sender, System.EventArgs e)
        {
            // A null target list stands for no filter. It also flows back to
            // checkForEnabledStatus, which then disables this command.
            EventRouter.Publish(new CoverageFilterChangedEvent(null));
        }

        public void OnMainMenuCreated()
        {
            // Handled on a background thread, so the menu change has to be queued to the UI
            // thread.
            EventRouter.SubscribeTo<CoverageFilterChangedEvent>(checkForEnabledStatus, EventSubscriptionThread.Background);
        }

        private void checkForEnabledStatus(CoverageFilterChangedEvent e)
        {
            // Null and empty lists both count as no filter. For example, a filter holding two
            // tests enables the command, and an empty list disables it.
            var shouldBeEnabled = e.TestsToTarget != null && e.TestsToTarget.Any();
            QueuedActionHandler.QueueUIAction(() => ServiceLocator.Get<IVsMenu>().SetMenuCommandEnabledStatus(CommandID, shouldBeEnabled));
        }

        public int GetMainMenuId
        {
            get { return 373; }
        }

        public CommandID CommandID { get; set; }

        public bool IsVisibleByDefault => true;
        public bool IsEnabledByDefault => false;
    }
}

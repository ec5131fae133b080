/*
 * Main-menu entry that opens a configuration wizard. It picks the dual-use-case wizard while a
 * solution is open and the first-time-use wizard otherwise. Solution state is tracked from events
 * subscribed in OnMainMenuCreated, so the flag stays false until the menu is built. Selecting the
 * option first publishes a system-disabled event with a false argument, then shows the chosen
 * wizard as a dialog.
 */
using System;
using System.ComponentModel.Design;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Events;
using nCrunch.VSAddIn.UI.Wizards;
using nCrunch.VSAddIn.UI.Wizards.FirstTimeUse;
using nCrunch.VSAddIn.UI.Wizards.Framework;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
    public class ConfigWizardOption : IMainMenuOption
    {
        private bool _solutionIsOpen;

        public void OnOptionSelected(object sender, EventArgs e)
        {
            EventRouter.Publish(new SystemDisabledEvent(false));

            WizardSheet wizard;

            if (_solutionIsOpen)
                wizard = new DualUseCaseWizard();
            else wizard = new FirstTimeUseWizard();

            wizard.ShowDialogInFront();
        }

        public void OnMainMenuCreated()
        {
            // A solution counts as open only once all its projects have been added.
            EventRouter.SubscribeTo<AllProjectsAddedEvent>(e => _solutionIsOpen = true, EventSubscriptionThread.VSMain);
            EventRouter.SubscribeTo<DteSolutionClosedEvent>(e => _solutionIsOpen = false, EventSubscriptionThread.VSMain);
        }

        public int GetMainMenuId => 309;

        public CommandID CommandID { get; set; }
        public bool IsVisibleByDefault => true;
        public bool IsEnabledByDefault => true;
    }
}

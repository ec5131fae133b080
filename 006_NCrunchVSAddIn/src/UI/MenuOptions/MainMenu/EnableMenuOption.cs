/*
 * Main-menu entry that asks for the system to be enabled. It is visible while the engine is not
 * enabled, and it is enabled only when a solution is open, no IDE restart is pending and no enable
 * attempt is under way. Seven events, subscribed on the VS main thread in the constructor, set the
 * tracking flags and call refreshStatus, which sends the menu only changed state. Selecting the
 * option greys it out before publishing the enable-attempt event. Any exception is logged.
 */
using System;
using System.ComponentModel.Design;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Events;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
    public class EnableMenuOption : IMainMenuOption
    {
        /// <summary>
        /// Once a restart-required event sets this flag, nothing in this class clears it, so the
        /// option stays greyed out for the life of this instance.
        /// </summary>
        private bool _disabledAndLocked;
        private bool _enableOperationInProgress;
        private bool _solutionOpen;
        private bool _engineEnabled;

        public EnableMenuOption()
        {
            EventRouter.SubscribeTo<SystemEnabledEvent>(systemEnabled, EventSubscriptionThread.VSMain);
            EventRouter.SubscribeTo<EngineEnabledEvent>(engineEnabled, EventSubscriptionThread.VSMain);
            EventRouter.SubscribeTo<EngineDisabledEvent>(engineDisabled, EventSubscriptionThread.VSMain);
            EventRouter.SubscribeTo<DteSolutionOpenedEvent>(solutionOpened, EventSubscriptionThread.VSMain);
            EventRouter.SubscribeTo<DteSolutionClosedEvent>(solutionClosed, EventSubscriptionThread.VSMain);
            EventRouter.SubscribeTo<SystemEnablementAborted>(systemEnablementAborted, EventSubscriptionThread.VSMain);
            EventRouter.SubscribeTo<IdeRestartRequiredEvent>(restartRequired, EventSubscriptionThread.VSMain);
        }

        private void systemEnabled(SystemEnabledEvent e)
        {
            // A SystemEnabledEvent from any source greys the option out until an engine, solution,
            // abort or restart event clears the in-progress flag.
            _enableOperationInProgress = true;
            refreshStatus();
        }

        private void engineEnabled(EngineEnabledEvent e)
        {
            _engineEnabled = true;
            _enableOperationInProgress = false;
            refreshStatus();
        }

        private void systemEnablementAborted(SystemEnablementAborted e)
        {
            _enableOperationInProgress = false;
            refreshStatus();
        }

        private void engineDisabled(EngineDisabledEvent e)
        {
            _engineEnabled = false;
            _enableOperationInProgress = false;
            refreshStatus();
        }

        private void solutionOpened(DteSolutionOpenedEvent e)
        {
            _solutionOpen = true;
            _enableOperationInProgress = false;
            refreshStatus();
        }

        private void solutionClosed(DteSolutionClosedEvent e)
        {
            _solutionOpen = false;
            _enableOperationInProgress = false;
            refreshStatus();
        }

        private void restartRequired(IdeRestartRequiredEvent e)
        {
            _disabledAndLocked = true;
            _enableOperationInProgress = false;
            refreshStatus();
        }

        private void refreshStatus()
        {
            bool optionVisible = !_engineEnabled;
            // Example: with a solution open, no restart pending and an attempt running, the result
            // is true && true && false = false, so the option stays greyed out until the attempt
            // ends.
            bool optionEnabled = _solutionOpen && !_disabledAndLocked && !_enableOperationInProgress;

            IVsMenu vsMenu = ServiceLocator.Get<IVsMenu>();

            if (_optionVisible != optionVisible)
            {
                _optionVisible = optionVisible;
                vsMenu.SetMenuCommandVisibility(CommandID, optionVisible);
            }

            if (_optionEnabled != optionEnabled)
            {
                _optionEnabled = optionEnabled;
                vsMenu.SetMenuCommandEnabledStatus(CommandID, optionEnabled);
            }
        }

        /// <summary>
        /// These fields hold the last state sent to the menu and start at the defaults, disabled
        /// and visible, so refreshStatus sends only real changes.
        /// </summary>
        private bool _optionEnabled;
        private bool _optionVisible = true;

        public void OnOptionSelected(object sender, EventArgs e)
        {
            try
            {
                // The option is greyed out before publishing, so it cannot be chosen again during
                // the attempt. If publishing throws, the flag stays set until one of the clearing
                // events arrives.
                _enableOperationInProgress = true;
                refreshStatus();

                EventRouter.Publish(new SystemEnableAttemptedEvent());
            }
            catch (Exception err)
            {
                ServiceLocator.Get<IErrorHandler>().LogException(err);
            }
        }

        public void OnMainMenuCreated()
        {
        }

        public int GetMainMenuId => 259;

        public CommandID CommandID { get; set; }
        public bool IsVisibleByDefault => true;
        public bool IsEnabledByDefault => false;
    }
}

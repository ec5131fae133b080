/*
 * Main-menu entry that disables the system. It is shown only while the engine is enabled and
 * greyed out while a disable is under way. Selecting it publishes a system-disabled event and
 * marks the operation as in progress; a later engine-enabled or engine-disabled event clears that
 * flag. refreshStatus compares the wanted state with cached values and calls the menu service only
 * when something changes. Exceptions raised while the option is selected are logged through the
 * error handler rather than thrown.
 */
using System;
using System.ComponentModel.Design;
using nCrunch.Client.EngineHosting;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Events;

namespace nCrunch.VSAddIn.UI.MenuOptions.MainMenu
{
    public class DisableMenuOption : IMainMenuOption
    {
        /// <summary>
        /// This flag is set by a selection or by any SystemDisabledEvent, including the one the
        /// config wizard publishes. It is cleared when the engine reports enabled or disabled.
        /// </summary>
        private bool _disableOperationInProgress;
        private bool _engineEnabled;

        /// <summary>
        /// These fields start hidden and enabled, matching IsVisibleByDefault and
        /// IsEnabledByDefault.
        /// </summary>
        private bool _optionVisible;
        private bool _optionEnabled = true;

        public DisableMenuOption()
        {
            EventRouter.SubscribeTo<SystemDisabledEvent>(systemDisabled, EventSubscriptionThread.VSMain);
            EventRouter.SubscribeTo<EngineEnabledEvent>(engineEnabled, EventSubscriptionThread.VSMain);
            EventRouter.SubscribeTo<EngineDisabledEvent>(engineDisabled, EventSubscriptionThread.VSMain);
        }

        private void systemDisabled(SystemDisabledEvent e)
        {
            _disableOperationInProgress = true;
            refreshStatus();
        }

        private void engineEnabled(EngineEnabledEvent e)
        {
            _disableOperationInProgress = false;
            _engineEnabled = true;
            refreshStatus();
        }

        private void engineDisabled(EngineDisabledEvent e)
        {
            // Once the engine has stopped, the option is hidden and re-enabled, ready for the next
            // time it is shown.
            _disableOperationInProgress = false;
            _engineEnabled = false;
            refreshStatus();
        }

        public void OnOptionSelected(object sender, EventArgs e)
        {
            try
            {
                EventRouter.Publish(new SystemDisabledEvent(true));

                // Setting the flag here as well greys the option out at once; if the subscribed
                // handler has already run, refreshStatus finds no change and sends nothing.
                _disableOperationInProgress = true;
                refreshStatus();
            }
            catch (Exception ex)
            {
                ServiceLocator.Get<IErrorHandler>().LogException(ex);
            }
        }

        private void refreshStatus()
        {
            bool optionVisible = _engineEnabled;
            bool optionEnabled = !_disableOperationInProgress;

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

        public void OnMainMenuCreated()
        {
        }

        public int GetMainMenuId => 258;

        public CommandID CommandID { get; set; }
        public bool IsVisibleByDefault => false;
        public bool IsEnabledByDefault => true;
    }
}

/*
 * Main-menu command that ends churn mode, the mirror of the activate option: it is shown only
 * while churn mode is on, and enabled only while the engine is enabled. Engine and churn-mode
 * events are handled inline on the raising thread. Each handler updates the flags and calls
 * RefreshVisibilityAndStatus, which sends visibility and enabled state to the IVsMenu service only
 * when they change. Selecting the command publishes ChurnModeDeactivatedEvent with true.
 */
using System;
using System.ComponentModel.Design;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Common;
using nCrunch.Common.EventPiping;

namespace nCrunch.VSAddIn.UI.MenuOptions
{
    public class DeactivateChurnModeMenuOption : IMainMenuOption
    {
        bool _engineEnabled = false;
        bool _churnModeActivated = false;
        /// <summary>
        /// Start values match IsVisibleByDefault (false) and IsEnabledByDefault (true), so the
        /// first refresh sends only the states that differ from those defaults.
        /// </summary>
        bool _previousVisibility = false;
        bool _previousEnabledState = true;

        public DeactivateChurnModeMenuOption()
        {
            EventRouter.SubscribeTo<EngineEnabledEvent>(OnEngineEnabled, EventSubscriptionThread.InlineAnyThread);
            EventRouter.SubscribeTo<EngineDisabledEvent>(OnEngineDisabled, EventSubscriptionThread.InlineAnyThread);

            EventRouter.SubscribeTo<ChurnModeActivatedEvent>(OnChurnModeActivated, EventSubscriptionThread.InlineAnyThread);
            EventRouter.SubscribeTo<ChurnModeDeactivatedEvent>(OnChurnModeDeactivated, EventSubscriptionThread.InlineAnyThread);
        }

        void OnChurnModeDeactivated(ChurnModeDeactivatedEvent d)
        {
            _churnModeActivated = false;
            RefreshVisibilityAndStatus();
        }

        void OnChurnModeActivated(ChurnModeActivatedEvent d)
        {
            _churnModeActivated = true;
            RefreshVisibilityAndStatus();
        }

        void OnEngineDisabled(EngineDisabledEvent d)
        {
            // Disabling the engine also clears churn mode, which hides this option.
            _churnModeActivated = false;
            _engineEnabled = false;
            RefreshVisibilityAndStatus();
        }

        void OnEngineEnabled(EngineEnabledEvent d)
        {
            _engineEnabled = true;
            RefreshVisibilityAndStatus();
        }

        void RefreshVisibilityAndStatus()
        {
            // Example: with churn mode on and the engine enabled, visible and enabled are both
            // true; starting from the defaults, only the visibility call is made.
            bool newVisibility = _churnModeActivated;
            bool newEnabledStatus = _engineEnabled;

            var menuService = ServiceLocator.Get<IVsMenu>();
            if (_previousVisibility != newVisibility)
            {
                _previousVisibility = newVisibility;
                menuService.SetMenuCommandVisibility(CommandID, newVisibility);
            }

            if (_previousEnabledState != newEnabledStatus)
            {
                _previousEnabledState = newEnabledStatus;
                menuService.SetMenuCommandEnabledStatus(CommandID, newEnabledStatus);
            }
        }

        public void OnOptionSelected(object sender, EventArgs e)
        {
            EventRouter.Publish(new ChurnModeDeactivatedEvent(true));
        }

        public void OnMainMenuCreated()
        {
        }

        public int GetMainMenuId => 849;
        public CommandID CommandID { get; set; }
        public bool IsVisibleByDefault => false;
        public bool IsEnabledByDefault => true;
    }
}

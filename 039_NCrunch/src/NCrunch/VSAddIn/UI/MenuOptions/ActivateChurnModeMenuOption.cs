/*
 * Main-menu command that starts churn mode. It is shown only while churn mode is off, and enabled
 * only while the engine is enabled. The constructor subscribes to engine and churn-mode events
 * inline, on whatever thread raises them. Each handler updates the two state flags and calls
 * RefreshVisibilityAndStatus, which sends visibility and enabled state to the IVsMenu service only
 * when they differ from the last values sent. Selecting the command publishes
 * ChurnModeActivatedEvent with an empty test name array.
 */
using System;
using System.ComponentModel.Design;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Common;
using nCrunch.Common.EventPiping;

namespace nCrunch.VSAddIn.UI.MenuOptions
{
    public class ActivateChurnModeMenuOption : IMainMenuOption
    {
        bool _engineEnabled = false;
        bool _churnModeActivated = false;
        /// <summary>
        /// The last values sent to the menu service start equal to IsVisibleByDefault and
        /// IsEnabledByDefault, so a refresh calls the service only for states that differ from
        /// those defaults.
        /// </summary>
        bool _previousVisibility = true;
        bool _previousEnabledState = false;

        public ActivateChurnModeMenuOption()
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
            // Churn mode is treated as over when the engine goes off, so this option becomes
            // visible again but disabled.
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
            // Example: with the engine enabled and churn mode on, visibility is false and enabled
            // is true; starting from the defaults, only the visibility call is made.
            bool newVisibility = !_churnModeActivated;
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
            EventRouter.Publish(new ChurnModeActivatedEvent(new TestName[0]));
        }

        public void OnMainMenuCreated()
        {
        }

        public int GetMainMenuId => 848;
        public CommandID CommandID { get; set; }
        public bool IsVisibleByDefault => true;
        public bool IsEnabledByDefault => false;
    }
}

/*
 * Decides which corner popup is visible by reacting to routed events about churn mode, coverage
 * filters, notifications, restarts and system state. Each handler updates flags or layouts, then
 * either shows a layout directly through the popup window cache or calls OpenPopUps. OpenPopUps
 * hides the window when no persistent reason remains. When the window is hidden, it re-shows the
 * highest-priority persistent popup: the static layout first, then the coverage filter, then churn
 * mode. Transient layouts close through a timer, while static ones stay in staticLayout until a
 * button or a cleared-events event releases them. lastOpenedLayout records the most recently shown
 * layout, so a timer can tell when it has been replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Model.Notifier;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Events;
using nCrunch.Core.Threading;

namespace nCrunch.VSAddIn.UI.CornerPopupWindow
{
    public class CornerPopupWorkflow
    {
        private bool activeCoverageFilter;
        private bool engineRestartRequired;
        private bool churnModeActive;
        /// <summary>
        /// Records whether the last deactivation came from the user, so a later completion skips
        /// the enabled notice.
        /// </summary>
        private bool churnModeDisabledByUser;
        /// <summary>
        /// Cleared by its own timer, by the buttons, or by a newer layout. While set, it also
        /// counts as a reason for OpenPopUps to keep the window visible.
        /// </summary>
        private CornerPopupLayout lastOpenedLayout;
        private CornerPopupLayout staticLayout;
        private int numberOfTestsSelectedForCoverage;
        /// <summary>
        /// Accumulates churn targets across activation events. Null means unknown and is shown as a
        /// count of 0.
        /// </summary>
        private HashSet<TestName> childrenActiveDuringShutdown;
        private IPopupWindowCache popupWindowCache;

        /// <summary>
        /// Uses a cache built around this workflow. The other constructor accepts an injected
        /// cache.
        /// </summary>
        public CornerPopupWorkflow()
        {
            Initialize(new PopupWindowCache(this));
        }

        public CornerPopupWorkflow(IPopupWindowCache popupWindowCache)
        {
            Initialize(popupWindowCache);
        }

        private void Initialize(IPopupWindowCache popupWindowCache)
        {
            this.popupWindowCache = popupWindowCache;
            
            EventRouter.SubscribeTo<LicenseNotificationNeededEvent>(HandleLicenseNotification);
            EventRouter.SubscribeTo<VersionNotificationNeededEvent>(HandleVersionNotification);
            EventRouter.SubscribeTo<ChurnModeActivatedEvent>(HandleChurnModeActivated);
            EventRouter.SubscribeTo<ChurnModeDeactivatedEvent>(HandleChurnModeDeactivated);
            EventRouter.SubscribeTo<ChurnModeCompletedEvent>(HandleChurnModeCompleted);
            EventRouter.SubscribeTo<CoverageFilterChangedEvent>(HandleCoverageFilterChanged);
            EventRouter.SubscribeTo<StandardNotificationEvent>(HandleStandardNotificationReceived);
            EventRouter.SubscribeTo<StaticEngineEventsClearedEvent>(HandleStaticEngineEventsCleared);
            EventRouter.SubscribeTo<IdeRestartRequiredEvent>(HandleIdeRestartRequired);
            EventRouter.SubscribeTo<SystemDisabledEvent>(HandleSystemDisabled);
            EventRouter.SubscribeTo<FirstUseNotificationEvent>(HandleFirstUseNotification);
        }

        private void HandleErrorReceived(ErrorEvent errorEvent)
        {
            if (errorEvent.Error.Category == ErrorCategory.License && lastOpenedLayout == null)
                OpenPopUpWithLayout(new ErrorPopupLayout(errorEvent), true);
        }
        
        private void HandleFirstUseNotification(FirstUseNotificationEvent firstUseEvent)
        {
            OpenPopUpWithLayout(new FirstUseNotificationPopupLayout(), true);
        }

        private void OpenPopUps()
        {
            // True while churn mode, a coverage filter, a static layout or an unexpired layout
            // should keep a popup on screen.
            var hasAnUncompletableActiveCornerPopup = churnModeActive || activeCoverageFilter || staticLayout != null || lastOpenedLayout != null; 

            // Acts only on transitions: a visible window with nothing left is hidden, and a hidden
            // window with something left is re-shown. A visible window that still has a reason is
            // left alone. A lastOpenedLayout alone keeps the window open but is never re-shown
            // here.
            if (popupWindowCache.WindowIsVisible() && !hasAnUncompletableActiveCornerPopup)
                popupWindowCache.HideWindows();
                
            else if (!popupWindowCache.WindowIsVisible() && hasAnUncompletableActiveCornerPopup)
            {
                if (staticLayout != null)
                    popupWindowCache.ShowWindow(staticLayout);
                else if (activeCoverageFilter)
                    popupWindowCache.ShowWindow(new CoverageFilterPopupLayout(numberOfTestsSelectedForCoverage));
                else if (churnModeActive)
                    popupWindowCache.ShowWindow(new ChurnModePopupLayout(childrenActiveDuringShutdown?.Count ?? 0));
            }
        }

        private void HandleChurnModeActivated(ChurnModeActivatedEvent _)
        {
            churnModeActive = true;
            
            // Null targets reset the set to unknown. Otherwise the targets are merged into the set
            // from earlier activations, so repeated activations grow the count.
            if (_.ChurnTargets == null)
                childrenActiveDuringShutdown = null;
            else if (childrenActiveDuringShutdown == null)
                childrenActiveDuringShutdown = _.ChurnTargets.ToHashSet();
            else
                childrenActiveDuringShutdown.AddRange(_.ChurnTargets);
            
            // Hiding first makes OpenPopUps see a hidden window and re-show a persistent popup
            // with the updated count.
            popupWindowCache.HideWindows();
            OpenPopUps();
        }
        
        private void HandleChurnModeDeactivated(ChurnModeDeactivatedEvent _)
        {
            churnModeActive = false;
            childrenActiveDuringShutdown = null;
            
            popupWindowCache.HideWindows();
            OpenPopUps();

            churnModeDisabledByUser = _.DeactivatedByUser;
            
            // An automatic deactivation shows a notice for 6 seconds. A user deactivation pins a
            // static notice until it is dismissed.
            if (!_.DeactivatedByUser)
                OpenPopUpWithLayout(new DefaultPopupLayout("Turbo checkbox enabled ({0} Tests)"), false, 6);
            else
                OpenPopUpWithLayout(new DefaultPopupLayout("Turbo checkbox disabled. Click here or Re-enable turbo in the gutter."), true);
        }
        
        private void HandleChurnModeCompleted(ChurnModeCompletedEvent _)
        {
            churnModeActive = false;
            childrenActiveDuringShutdown = null;
            staticLayout = null;

            popupWindowCache.HideWindows();
            OpenPopUps();

            // The flag from the last deactivation suppresses this notice when the user turned
            // churn mode off.
            if (!churnModeDisabledByUser)
                OpenPopUpWithLayout(new DefaultPopupLayout("Turbo checkbox enabled ({0} Tests)"), false, 6);
        }

        private void HandleSystemDisabled(SystemDisabledEvent _)
        {
            // While a restart is required, the restart popup stays on screen even if the system is
            // disabled.
            if (!engineRestartRequired)
                popupWindowCache.HideWindows();
        }

        private void HandleIdeRestartRequired(IdeRestartRequiredEvent _)
        {
            engineRestartRequired = true;

            OpenPopUpWithLayout(new RestartRequiredPopupLayout(), true);
        }

        private void HandleStaticEngineEventsCleared(StaticEngineEventsClearedEvent _)
        {
            // Only static layouts that do not require a user close are released. staticLayout is
            // cleared first, and the layout is re-shown on the UI queue as an ordinary
            // lastOpenedLayout with no timer attached.
            if (staticLayout != null && !staticLayout.MustBeClosedByUser)
            {
                var current = staticLayout;
                staticLayout = null;
                OpenPopUpWithLayoutNormalPriority(current);
            }
        }

        private void HandleVersionNotification(VersionNotificationNeededEvent notification)
        {
            OpenPopUpWithLayout(new VersionNotificationPopupLayout(notification.Message), true);
        }
        
        private void HandleLicenseNotification(LicenseNotificationNeededEvent notification)
        {
            OpenPopUpWithLayout(new LicenseNotificationPopupLayout(notification.Message), true);
        }
        
        private void HandleStandardNotificationReceived(StandardNotificationEvent notification)
        {
            var messageLayout = new DefaultPopupLayout(notification.Message);
            // The notification itself decides whether the popup is static and how long a transient
            // one lasts.
            OpenPopUpWithLayout(messageLayout, notification.IsStatic, notification.PopupTimeInSeconds);
        }

        /// <summary>
        /// The default duration is 4 seconds. A static layout overwrites any earlier staticLayout,
        /// and the earlier one is not restored afterwards.
        /// </summary>
        private void OpenPopUpWithLayout(CornerPopupLayout messageLayout, bool isStatic, int timeInSeconds = 4)
        {
            OpenPopUpWithLayout(messageLayout);

            if (isStatic)
                staticLayout = messageLayout;
            else
                ServiceLocator.Get<ITimerFactory>().InvokeTimedAction(TimeSpan.FromSeconds(timeInSeconds), () =>
                {
                    // The timer hides the windows and clears lastOpenedLayout only if no other
                    // popup has been shown meanwhile.
                    if (!ReferenceEquals(lastOpenedLayout, messageLayout))
                        return;
                    popupWindowCache.HideWindows();
                    lastOpenedLayout = null;
                });
        }

        private void OpenPopUpWithLayout(CornerPopupLayout popup)
        {
            // Set before showing, so any pending timer from an earlier layout sees that it has
            // been replaced.
            lastOpenedLayout = popup;
            popupWindowCache.ShowWindow(popup);
        }
        
        private void OpenPopUpWithLayoutNormalPriority(CornerPopupLayout popup)
        {
            // Defers the show through the UI action queue instead of showing on the calling
            // thread.
            QueuedActionHandler.QueueUIAction(() => OpenPopUpWithLayout(popup));
        }

        private void HandleCoverageFilterChanged(CoverageFilterChangedEvent _)
        {
            // A null target list means the filter was removed.
            if (_.TestsToTarget == null)
            {
                activeCoverageFilter = false;
                    
                popupWindowCache.HideWindows();
                OpenPopUps();
                return;
            }

            // Test names no longer carry a filter configuration entry, so every targeted test counts.
            numberOfTestsSelectedForCoverage = _.TestsToTarget.Count;
           
            // Shown directly, so the count refreshes even when the window is already visible. The
            // flag set afterwards lets OpenPopUps bring the popup back later.
            popupWindowCache.ShowWindow(new CoverageFilterPopupLayout(numberOfTestsSelectedForCoverage));
            activeCoverageFilter = true;
        }
        
        public void RestoreButtonClicked()
        {
            popupWindowCache.HideWindows();
            staticLayout = null;
            lastOpenedLayout = null;
            activeCoverageFilter = false;
            
            // This class's own subscription handles the published null-target event as a filter
            // removal.
            EventRouter.Publish(new CoverageFilterChangedEvent(null));
            // Re-evaluation is queued so that any remaining churn state can bring its popup back.
            QueuedActionHandler.QueueUIAction(OpenPopUps);
        }

        public void CloseWindowButtonClicked()
        {
            // Unlike the restore button, this leaves the coverage flag unchanged, so the queued
            // OpenPopUps re-shows the coverage popup if a filter is still active.
            staticLayout = null;
            lastOpenedLayout = null;
            popupWindowCache.HideWindows();
            QueuedActionHandler.QueueUIAction(OpenPopUps);
        }
    }
}

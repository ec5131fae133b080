/*
 * Decides whether a system-enable attempt may proceed and either starts the system or opens a
 * first-use wizard. The constructor subscribes to events that keep the solution-open, enabled and
 * restart-locked flags current. SystemEnableAttemptedEvent then drives the check sequence: licence
 * check, expiry notice or background version check, and finally a queued core action. That action
 * either opens a wizard on the UI thread and marks settings as configured, or publishes
 * SystemEnabledEvent. Test mode forces evaluation licensing, skips wizards and switches on the UI
 * test harness.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using nCrunch.Client;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Model.Notifier;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core;
using nCrunch.Core.Events;
using nCrunch.Core.Settings;
using nCrunch.Core.Threading;
using nCrunch.VSAddIn.TestHarness;
using nCrunch.VSAddIn.UI.Wizards;
using nCrunch.VSAddIn.UI.Wizards.Framework;
using nCrunch.VSAddIn.UI.Wizards.FirstTimeUse;
using nCrunch.VSAddIn.UI.Wizards.FirstTimeSolutionUse;
using JalsaLix.Model.Client;

namespace nCrunch.VSAddIn
{
    [Obfuscation(Feature = "virtualization", Exclude = false)]
    public class SystemEnabler
    {
        /// <summary>
        /// Selects the wizard to open; None means enablement can continue directly.
        /// </summary>
        private enum StartupWizardType
        {
            None,
            FirstTimeUse,
            FirstTimeSolutionUse,
            FirstTimeRdi,
            Both
        }

        /// <summary>
        /// The flags from here on are kept in step by the event subscriptions in the constructor;
        /// _isLocked is only ever set to true, so once a restart is required every later attempt is
        /// ignored.
        /// </summary>
        private bool _systemEnabled;
        private bool _solutionOpen;
        private bool _isLocked;
        /// <summary>
        /// Ensures that licence messages are shown on the first attempt only.
        /// </summary>
        private bool _licenseNotificationHasBeenShown;

        /// <summary>
        /// Captured when the instance is created and compared against the expiry date on every
        /// attempt.
        /// </summary>
        private DateTime _openDate = DateTime.UtcNow;
        private VersionCheckManager _versionCheckManager;

        /// <summary>
        /// Only its assembly-qualified name is sent, inside SystemEnableData.
        /// </summary>
        protected Type SupplementaryInitialiser { get; set; } = typeof(DefaultSupplementaryEngineInitialiser);

        public SystemEnabler()
        {
            EventRouter.SubscribeTo<DteSolutionOpenedEvent>(e => _solutionOpen = true);
            EventRouter.SubscribeTo<DteSolutionClosedEvent>(e => _solutionOpen = false);
            EventRouter.SubscribeTo<SystemEnabledEvent>(e => _systemEnabled = true);
            EventRouter.SubscribeTo<SystemDisabledEvent>(e => _systemEnabled = false);
            EventRouter.SubscribeTo<SystemEnableAttemptedEvent>(systemEnableAttempted);
            EventRouter.SubscribeTo<IdeRestartRequiredEvent>(e => _isLocked = true);
        }

        private void abortEnablement()
        {
            EventRouter.Publish(new SystemEnablementAborted());
        }

        /// <summary>
        /// Handles an enable request: checks the licence, publishes version messages, then queues
        /// the decision between opening a wizard and enabling.
        /// </summary>
        private void systemEnableAttempted(SystemEnableAttemptedEvent e)
        {
            // Does nothing when already enabled, when no solution is open or after a restart was
            // requested.
            if (_systemEnabled || !_solutionOpen || _isLocked) return;

            var userManager = ServiceLocator.Get<UserManagerAdapter>();

            if (TestModeIsEnabled)
                userManager.ForceEvaluationModeIfAvailable();

            // Notification is allowed only until the first attempt; the flag is set whatever the
            // outcome, so later failures abort silently.
            var userOk = userManager.CheckCurrentUser(!_licenseNotificationHasBeenShown);
            _licenseNotificationHasBeenShown = true;

            if (!userOk)
            {
                abortEnablement();
                return;
            }

            var expiryDate = DateTime.MaxValue;
            if (_openDate > expiryDate)
            {
                abortEnablement();
                EventRouter.Publish(new VersionNotificationNeededEvent("This version of NCrunch has expired. A new version is available from the website."));
                return;
            }

            if (_openDate > expiryDate.AddDays(-7))
            {
                EventRouter.Publish(new VersionNotificationNeededEvent("This version of NCrunch will expire " +
                                                                       expiryDate.ToShortDateString()));
            }
            else if (ServiceLocator.Get<ClientSettings>().CheckForUpdates.Get<bool>())
            {
                performVersionCheck();
            }

            // The remaining work runs later through the core action queue, not inside the event
            // handler.
            QueuedActionHandler.QueueCoreAction(() =>
            {
                var wizardType = getStartupWizardType();

                // On this path no SystemEnabledEvent is published here.
                if (!TestModeIsEnabled && (wizardType != StartupWizardType.None))
                {
                    QueuedActionHandler.QueueUIAction(() => { openWizard(wizardType); }, false);

                    // Writes true to both settings so that the next call to getStartupWizardType
                    // no longer returns Both, FirstTimeUse or FirstTimeSolutionUse; RdiConfigured
                    // is left unchanged.
                    ServiceLocator.Get<IClientSettingsBlock>()
                        .SetSettingValue(
                            new TargetedSetting(ServiceLocator.Get<ClientSettings>().SystemConfigured, new GlobalSettingsTarget()), true);
                    ServiceLocator.Get<IClientSettingsBlock>()
                        .SetSettingValue(
                            new TargetedSetting(ServiceLocator.Get<ClientSettings>().SolutionConfigured,
                                new SnapshotSettingsTarget(true)),
                            true);
                }
                else
                {
                    if (TestModeIsEnabled)
                        UITestHarness.EnableTestMode();

                    EventRouter.Publish(
                        new SystemEnabledEvent(new SystemEnableData(
                            ServiceLocator.Get<IPackageServiceProvider>().IdeDescriptor, SupplementaryInitialiser.AssemblyQualifiedName, false, false,
                            AppDomainHelper.GetLoadedAssemblyPaths(AppDomain.CurrentDomain))));
                }
            }, false, true);
        }

        private bool TestModeIsEnabled => nCrunch.Client.TestHarness.TestModeDetector.IsInTestMode;

        /// <summary>
        /// Runs the check on a new thread so the web request does not block the caller.
        /// </summary>
        private void performVersionCheck()
        {
            var checkThread = new Thread(performVersionCheckOnBackgroundThread);
            checkThread.Start();
        }

        /// <summary>
        /// Creates the manager on first use; any exception is swallowed, so a failed check simply
        /// publishes nothing.
        /// </summary>
        private void performVersionCheckOnBackgroundThread()
        {
            if (_versionCheckManager == null)
                _versionCheckManager = new VersionCheckManager(new WebActionService(), ServiceLocator.Get<UserManagerAdapter>().UserManager);

            try
            {
                var versionCheckMessage = _versionCheckManager.GetVersionCheckMessage(ProductInformation.ProductId, ProductInformation.VersionId);
                if (versionCheckMessage != null)
                    EventRouter.Publish(new VersionNotificationNeededEvent(versionCheckMessage));
            }
            // ReSharper disable once EmptyGeneralCatchClause
            catch { }
        }

        /// <summary>
        /// Order sets precedence: if both system and solution settings read false, the result is
        /// Both; if system is true and solution false, it is FirstTimeSolutionUse; RdiConfigured
        /// counts only when both of the others are true.
        /// </summary>
        private StartupWizardType getStartupWizardType()
        {
            var systemSettingsUntested = ServiceLocator.Get<ClientSettings>().SystemConfigured.Get<bool>();
            var solutionSettingsUntested = ServiceLocator.Get<ClientSettings>().SolutionConfigured.Get<bool>();
            var rdiSettingsUntested = ServiceLocator.Get<ClientSettings>().RdiConfigured.Get<bool>();

            if (!systemSettingsUntested && !solutionSettingsUntested)
                return StartupWizardType.Both;
            if (!systemSettingsUntested)
                return StartupWizardType.FirstTimeUse;
            if (!solutionSettingsUntested)
                return StartupWizardType.FirstTimeSolutionUse;
            if (!rdiSettingsUntested)
                return StartupWizardType.FirstTimeRdi;
            return StartupWizardType.None;
        }

        /// <summary>
        /// Maps the type to a wizard and shows it as a dialog in front of the IDE main window.
        /// </summary>
        private void openWizard(StartupWizardType wizardType)
        {
            WizardSheet wizard = null;

            switch (wizardType)
            {
                case StartupWizardType.Both:
                    wizard = new DualUseCaseWizard();
                    break;

                case StartupWizardType.FirstTimeUse:
                    wizard = new FirstTimeUseWizard();
                    break;

                case StartupWizardType.FirstTimeSolutionUse:
                    wizard = new FirstTimeSolutionUseWizard();
                    break;

                case StartupWizardType.FirstTimeRdi:
                    wizard = new FirstTimeRdiWizard();
                    break;
            }

            wizard.ShowDialogInFront(ServiceLocator.Get<IAutomationIntegratorShared>().GetMainWindowHandle());
        }
    }
}

/*
 * Decides whether the engine may start when enablement is attempted, tracking solution, enabled
 * and restart-lock state through event subscriptions made in the constructor. An attempt proceeds
 * only with an open solution, the system not yet enabled and no restart pending. It then checks
 * the user's licence, may start a background update check, and queues work that either opens a
 * first-run configuration wizard or publishes SystemEnabledEvent. A refused licence publishes
 * SystemEnablementAborted.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using nCrunch.Client;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Settings;
using nCrunch.Client.TestHarness;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using JalsaLix.Model.Client;
using nCrunch.Core.Events;
using nCrunch.Core.Settings;
using nCrunch.Core.Threading;
using nCrunch.VSAddIn.TestHarness;
using nCrunch.VSAddIn.UI.Wizards.Framework;

namespace nCrunch.VSAddIn;

[Obfuscation(Feature = "virtualization", Exclude = false)]
public class SystemEnabler
{
    private bool _systemEnabled;
    private bool _solutionOpen;
    /// <summary>
    /// Set once an IDE restart is required; nothing here clears it, so later attempts are ignored
    /// for this instance's lifetime.
    /// </summary>
    private bool _isLocked;
    /// <summary>
    /// Lets the licence check show its notification only on the first attempt.
    /// </summary>
    private bool _licenseNotificationHasBeenShown;
    private VersionCheckManager _versionCheckManager;
    /// <summary>
    /// Captured when the instance is created, not on each attempt.
    /// </summary>
    private DateTime _openDate = DateTime.UtcNow;

    /// <summary>
    /// Its assembly-qualified name is passed in SystemEnableData, and subclasses can set a
    /// different type.
    /// </summary>
    protected Type SupplementaryInitialiser { get; set; } = typeof(DefaultSupplementaryEngineInitialiser);

    public SystemEnabler()
    {
        EventRouter.SubscribeTo((DteSolutionOpenedEvent e) =>
        {
            _solutionOpen = true;
        });

        EventRouter.SubscribeTo((DteSolutionClosedEvent e) =>
        {
            _solutionOpen = false;
        });

        EventRouter.SubscribeTo((SystemEnabledEvent e) =>
        {
            _systemEnabled = true;
        });

        EventRouter.SubscribeTo((SystemDisabledEvent e) =>
        {
            _systemEnabled = false;
        });

        EventRouter.SubscribeTo<SystemEnableAttemptedEvent>(systemEnableAttempted);

        EventRouter.SubscribeTo((IdeRestartRequiredEvent e) =>
        {
            _isLocked = true;
        });
    }

    private void abortEnablement()
    {
        EventRouter.Publish(new SystemEnablementAborted());
    }

    private void systemEnableAttempted(SystemEnableAttemptedEvent e)
    {
        if (_systemEnabled || !_solutionOpen || _isLocked)
        {
            return;
        }

        var userManagerAdapter = ServiceLocator.Get<UserManagerAdapter>();

        if (TestModeIsEnabled)
        {
            userManagerAdapter.ForceEvaluationModeIfAvailable();
        }

        // The argument is true only on the first attempt; the flag is set whatever the outcome, so
        // a refused user is not notified again.
        var allowedToUse = userManagerAdapter.CheckCurrentUser(!_licenseNotificationHasBeenShown);
        _licenseNotificationHasBeenShown = true;

        if (!allowedToUse)
        {
            abortEnablement();
            return;
        }

        var expirationDate = DateTime.MaxValue;

        if (_openDate > expirationDate)
        {
            abortEnablement();
            EventRouter.Publish(new VersionNotificationNeededEvent("This version of NCrunch has expired. A new version is available from the website."));
            return;
        }
        else if (_openDate > expirationDate.AddDays(-7))
        {
            EventRouter.Publish(new VersionNotificationNeededEvent("This version of NCrunch will expire " + expirationDate.ToShortDateString()));
        }
        else if (ServiceLocator.Get<ClientSettings>().CheckForUpdates.Get())
        {
            // Reached only when the CheckForUpdates setting is on and no expiry notice was
            // published.
            performVersionCheck();
        }

        // Settings are read and the enabled event is published inside this queued core action, not
        // in the event handler itself.
        QueuedActionHandler.QueueCoreAction(() =>
        {
            var startupWizardType = getStartupWizardType();

            // Outside test mode a needed wizard replaces enabling, so the system stays disabled on
            // this attempt.
            if (!TestModeIsEnabled && startupWizardType != StartupWizardType.None)
            {
                // The wizard is shown from a queued UI action, while the settings updates stay in
                // the core action.
                QueuedActionHandler.QueueUIAction(() =>
                {
                    openWizard(startupWizardType);
                }, false);

                // Marks the global and solution snapshot settings as configured, so the next
                // getStartupWizardType returns FirstTimeRdi or None.
                ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(ServiceLocator.Get<ClientSettings>().SystemConfigured, new GlobalSettingsTarget()), true);
                ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(ServiceLocator.Get<ClientSettings>().SolutionConfigured, new SnapshotSettingsTarget(true)), true);
            }
            else
            {
                if (TestModeIsEnabled)
                {
                    UITestHarness.EnableTestMode();
                }

                // The enable data carries the IDE descriptor, the initialiser type name and the
                // loaded assembly paths.
                EventRouter.Publish(
                    new SystemEnabledEvent(new SystemEnableData(
                        ServiceLocator.Get<IPackageServiceProvider>().IdeDescriptor,
                        SupplementaryInitialiser.AssemblyQualifiedName,
                        false,
                        false,
                        AppDomainHelper.GetLoadedAssemblyPaths(AppDomain.CurrentDomain))));
            }
        }, false, true);
    }

    private bool TestModeIsEnabled => TestModeDetector.IsInTestMode;

    private void performVersionCheck()
    {
        // A separate thread keeps the web request off the caller's thread.
        var thread = new Thread(performVersionCheckOnBackgroundThread);
        thread.Start();
    }

    private void performVersionCheckOnBackgroundThread()
    {
        // Created on the first check and reused by later ones.
        if (_versionCheckManager == null)
        {
            _versionCheckManager = new VersionCheckManager(new WebActionService(), ServiceLocator.Get<UserManagerAdapter>().UserManager);
        }

        try
        {
            // A null message means there is nothing to announce.
            var versionCheckMessage = _versionCheckManager.GetVersionCheckMessage(ProductInformation.ProductId, ProductInformation.VersionId);

            if (versionCheckMessage != null)
            {
                EventRouter.Publish(new VersionNotificationNeededEvent(versionCheckMessage));
            }
        }
        catch
        {
            //Do nothing as we aren't able to perform the version check.
        }
    }

    /// <summary>
    /// Picks the first missing configuration in priority order: system and solution together, then
    /// system, then solution, then RDI. For example system configured, solution not and RDI not
    /// gives FirstTimeSolutionUse, so RDI setup waits for a later attempt.
    /// </summary>
    private StartupWizardType getStartupWizardType()
    {
        var systemConfigured = ServiceLocator.Get<ClientSettings>().SystemConfigured.Get();
        var solutionConfigured = ServiceLocator.Get<ClientSettings>().SolutionConfigured.Get();
        var rdiConfigured = ServiceLocator.Get<ClientSettings>().RdiConfigured.Get();

        if (!systemConfigured && !solutionConfigured)
        {
            return StartupWizardType.Both;
        }

        if (!systemConfigured)
        {
            return StartupWizardType.FirstTimeUse;
        }

        if (!solutionConfigured)
        {
            return StartupWizardType.FirstTimeSolutionUse;
        }

        if (!rdiConfigured)
        {
            return StartupWizardType.FirstTimeRdi;
        }

        return StartupWizardType.None;
    }

    private enum StartupWizardType
    {
        None,
        FirstTimeUse,
        FirstTimeSolutionUse,
        FirstTimeRdi,
        Both
    }

    /// <summary>
    /// Called only with a value other than None, and every such value creates a wizard, which is
    /// then shown in front of the IDE main window.
    /// </summary>
    private void openWizard(StartupWizardType wizardType)
    {
        WizardSheet wizard = null;

        switch (wizardType)
        {
            case StartupWizardType.Both:
                wizard = new UI.Wizards.DualUseCaseWizard();
                break;
            case StartupWizardType.FirstTimeUse:
                wizard = new UI.Wizards.FirstTimeUse.FirstTimeUseWizard();
                break;
            case StartupWizardType.FirstTimeSolutionUse:
                wizard = new UI.Wizards.FirstTimeSolutionUse.FirstTimeSolutionUseWizard();
                break;
            case StartupWizardType.FirstTimeRdi:
                wizard = new UI.Wizards.FirstTimeRdiWizard();
                break;
        }

        wizard.ShowDialogInFront(ServiceLocator.Get<IAutomationIntegratorShared>().GetMainWindowHandle());
    }
}

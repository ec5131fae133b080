/*
 * Wraps a lazily created IUserManager to show the licence entry window, check the licence without
 * prompting, and force evaluation mode. The first call to any public method resolves the manager
 * and initialises it once with the main window handle, a Visual Studio version tag and fixed
 * licensing data. Later calls reuse that instance. An important, non-empty result message becomes
 * a critical tray notification.
 */
using nCrunch.Client.Model.Notifier;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Events;
using JalsaLix.Model.Client;
using JalsaLix.Model.Client.RegistrationStorageSystems;

namespace nCrunch.VSAddIn.UseCases
{
    internal sealed class ILMOperation
    {
        private IUserManager _userManager;

        public IUserManager GetUserManager()
        {
            if (_userManager == null)
            {
                _userManager = ServiceLocator.Get<IUserManager>();
                _userManager.Initialise(
                    ServiceLocator.Get<IAutomationIntegrator>().GetMainWindowHandle(),
                    "VisualStudio-" + ServiceLocator.Get<IPackageServiceProvider>().VisualStudioVersionString,
                    AuthData.NCrunchAuthData,
                    AuthData.ApplicableLicensesStartDate,
                    StorageLevel.ForSysAdmins,
                    new HttpLicenseProtocol(),
                    true);
            }

            return _userManager;
        }

        public void ShowLicenseEntryWindow(string currentKey)
        {
            var checkResult = GetUserManager().ShowEntryWindow(currentKey);
            CheckLicenseComplete(checkResult);
            // The disable event is published only if the entered licence is invalid while the
            // system is enabled, after any message from the check has been raised.
            if (!checkResult.IsValid && ServiceLocator.Get<IAutomationIntegrator>().IsSystemEnabled)
                EventRouter.Publish(new SystemDisabledEvent(false));
        }

        private static void CheckLicenseComplete(UserCheckResult result)
        {
            if (result.IsImportantMessage && !string.IsNullOrEmpty(result.Message))
                EventRouter.Publish(new StandardNotificationEvent(result.Message, false, TrayNotificationPriority.Critical));
        }

        public void ForceEvaluationModeIfAvailable()
        {
            GetUserManager().ForceEvaluationModeIfAvailable();
        }

        public bool CheckLicenseNonInteractively(bool informationMessageIfInvalid)
        {
            var result = GetUserManager().CheckCurrentLicense(true);
            // When false, no notification is raised, but the validity is still returned.
            if (informationMessageIfInvalid)
                CheckLicenseComplete(result);
            return result.IsValid;
        }
    }
}

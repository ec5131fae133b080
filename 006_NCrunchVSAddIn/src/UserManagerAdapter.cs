/*
 * Wraps a lazily created license user manager so the add-in can check the current license, show
 * the license entry window and force evaluation mode. The first read of UserManager resolves and
 * initialises the manager, and every other member goes through that property. Check results feed
 * one notification helper, which raises a standard notification only for important, non-empty
 * messages. A failed entry-window check also disables the system if it is currently enabled.
 */
using nCrunch.Client;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Client.Model.Notifier;
using nCrunch.Client.Settings;
using nCrunch.Core.Events;
using nCrunch.VSAddIn.UI.StatusIcon;
using JalsaLix.Model.Client;
using JalsaLix.Model.Client.RegistrationStorageSystems;

namespace nCrunch.VSAddIn
{
    internal class UserManagerAdapter
    {
        private IUserManager _userManager;
        /// <summary>
        /// Lazily created on first read: the manager is resolved from the service locator and
        /// initialised once, then the same instance is returned on every later call.
        /// </summary>
        public IUserManager UserManager
        {
            get
            {
                if (_userManager == null)
                {
                    this._userManager = ServiceLocator.Get<IUserManager>();
                    // The manager is initialised with the main window handle, a key built from
                    // "ncrunch_v2_" plus the Visual Studio version string, the auth data and
                    // license start date, user-level storage and an HTTP license protocol.
                    this._userManager.Initialise(ServiceLocator.Get<IAutomationIntegratorShared>().GetMainWindowHandle(), "ncrunch_v2_" + ServiceLocator.Get<IPackageServiceProvider>().VisualStudioVersionString, AuthData.NCrunchAuthData, AuthData.ApplicableLicensesStartDate, StorageLevel.User, new HttpLicenseProtocol(), true);
                }
                return this._userManager;
            }
        }
        
        /// <summary>
        /// Shows the entry window and notifies the user of the result. If the result is invalid
        /// while the system is enabled, it publishes SystemDisabledEvent.
        /// </summary>
        public void ShowEntryWindow(string initialMessage)
        {
            var result = UserManager.ShowEntryWindow(initialMessage);

            notifyUserOfCheckResult(result);

            if (result.IsValid == false && ServiceLocator.Get<IAutomationIntegratorShared>().IsSystemEnabled)
                EventRouter.Publish(new SystemDisabledEvent());
        }

        public void ForceEvaluationModeIfAvailable()
        {
            UserManager.ForceEvaluationModeIfAvailable();
        }

        /// <summary>
        /// Returns whether the current license is valid, and passes true to the check.
        /// allowNotification only controls whether the result's message is shown.
        /// </summary>
        public bool CheckCurrentUser(bool allowNotification)
        {
            var result = UserManager.CheckCurrentLicense(true);

            if (allowNotification)
                notifyUserOfCheckResult(result);

            return result.IsValid;
        }

        /// <summary>
        /// Publishes a notification only when the result is marked important and carries a
        /// non-empty message; all other results are dropped silently.
        /// </summary>
        private static void notifyUserOfCheckResult(UserCheckResult checkResult)
        {
            if (checkResult.IsImportantMessage && !string.IsNullOrEmpty(checkResult.Message))
                EventRouter.Publish(new StandardNotificationEvent(checkResult.Message));
        }
    }
}

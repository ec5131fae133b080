/*
 * Wraps the IUserManager licence service behind one adapter registered in the ServiceLocator. On
 * first use the adapter initialises the user manager with the main window handle, a storage key
 * containing the IDE version string, licence data, per-user storage and an HTTP licence protocol.
 * Check results become StandardNotificationEvents. A failed entry-window result also disables the
 * system when it is currently enabled.
 */
using System;
using nCrunch.Client;
using nCrunch.Client.Model.Notifier;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Events;
using JalsaLix.Model.Client;
using JalsaLix.Model.Client.RegistrationStorageSystems;

namespace nCrunch.VSAddIn
{
    public static class UserManagerAdapterHelper
    {
        /// <summary>
        /// Registers the instance that callers such as SystemEnabler later obtain through
        /// ServiceLocator.Get&lt;UserManagerAdapter&gt;.
        /// </summary>
        public static void InitialiseServiceLocator()
        {
            ServiceLocator.Instance.AddInstance<UserManagerAdapter>(new UserManagerAdapter());
        }
    }

    class UserManagerAdapter
    {
        private IUserManager _userManager;

        /// <summary>
        /// Resolves and initialises the manager on first access; later reads return the same
        /// instance without initialising it again.
        /// </summary>
        public IUserManager UserManager
        {
            get
            {
                if (_userManager == null)
                {
                    _userManager = ServiceLocator.Get<IUserManager>();
                    _userManager.Initialise(ServiceLocator.Get<IAutomationIntegratorShared>().GetMainWindowHandle(),
                        "ncrunch_v2_" + ServiceLocator.Get<IPackageServiceProvider>().VisualStudioVersionString,
                        AuthData.NCrunchAuthData,AuthData.ApplicableLicensesStartDate,
                        StorageLevel.PerUser, new HttpLicenseProtocol(), true);
                }

                return _userManager;
            }
        }

        /// <summary>
        /// Shows the entry window, reports its message, and publishes SystemDisabledEvent if the
        /// result is invalid while the system is enabled.
        /// </summary>
        public void ShowEntryWindow(string initialMessage)
        {
            var result = UserManager.ShowEntryWindow(initialMessage);

            notifyUserOfCheckResult(result);

            if (!result.IsValid && ServiceLocator.Get<IAutomationIntegratorShared>().IsSystemEnabled)
            {
                EventRouter.Publish(new SystemDisabledEvent(false));
            }
        }

        public void ForceEvaluationModeIfAvailable()
        {
            UserManager.ForceEvaluationModeIfAvailable();
        }

        /// <summary>
        /// Returns whether the current licence is valid; the message is reported only when
        /// allowNotification is true.
        /// </summary>
        public bool CheckCurrentUser(bool allowNotification)
        {
            var result = UserManager.CheckCurrentLicense(true);

            if (allowNotification)
                notifyUserOfCheckResult(result);

            return result.IsValid;
        }

        /// <summary>
        /// Only results marked important that carry non-empty text produce a notification.
        /// </summary>
        private static void notifyUserOfCheckResult(UserCheckResult checkResult)
        {
            if (checkResult.IsImportantMessage && !String.IsNullOrEmpty(checkResult.Message))
                EventRouter.Publish(new StandardNotificationEvent(checkResult.Message, false));
        }
    }
}

/*
 * Tracks whether the system is enabled from enable and disable events. When a license token is
 * revoked, it publishes a disable if the system is enabled, then shows the user entry window with
 * the server's message.
 */
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Events;
using JalsaLix.Model.Client;

namespace nCrunch.VSAddIn
{
    public class LicenseRevocationHandler
    {
        /// <summary>
        /// volatile so that each read sees the latest value written by the event handlers.
        /// </summary>
        private volatile bool _systemEnabled;

        public LicenseRevocationHandler()
        {
            EventRouter.SubscribeTo<LicenseTokenRevokedEvent>(licenseTokenRevoked);
            EventRouter.SubscribeTo<SystemEnabledEvent>(e => _systemEnabled = true);
            EventRouter.SubscribeTo<SystemDisabledEvent>(e => _systemEnabled = false);
        }

        private void licenseTokenRevoked(LicenseTokenRevokedEvent e)
        {
            if (_systemEnabled)
                EventRouter.Publish(new SystemDisabledEvent(false));

            ServiceLocator.Get<UserManagerAdapter>().ShowEntryWindow(e.MessageFromServer);
        }
    }
}

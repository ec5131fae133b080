/*
 * Tracks whether the system is enabled from enable and disable events. When a license token is
 * revoked, it disables the system if needed and shows the entry window with the server's message.
 */
using NCrunch.VSAddIn.UI;
using JalsaLix.Model.Client;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Events;

namespace nCrunch.VSAddIn
{
    public class LicenseRevocationHandler
    {
        private volatile bool _systemEnabled;

        public LicenseRevocationHandler()
        {
            EventRouter.SubscribeTo<LicenseTokenRevokedEvent>(licenseTokenRevoked, EventSubscriptionThread.Ui);
            EventRouter.SubscribeTo<SystemEnabledEvent>(e => _systemEnabled = true, EventSubscriptionThread.Ui);
            EventRouter.SubscribeTo<SystemDisabledEvent>(e => _systemEnabled = false, EventSubscriptionThread.Ui);
        }

        private void licenseTokenRevoked(LicenseTokenRevokedEvent e)
        {
            // A disable event is published only while the system is enabled, so a revocation while
            // already disabled raises no extra event.
            if (_systemEnabled)
                EventRouter.Publish(new SystemDisabledEvent(false));
            
            ServiceLocator.Get<UserManagerAdapter>().ShowEntryWindow(e.MessageFromServer);
        }
    }
}

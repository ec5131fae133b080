/*
 * Disables the system when a license token is revoked. The handler tracks enabled state from
 * enable and disable events, publishes a disable event only while enabled, and passes the server
 * message to af's mv.
 */
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Events;
using JalsaLix.Model.Client;

internal sealed class LicenseRevocationHandler
{
	private volatile bool isSystemEnabled;

	public LicenseRevocationHandler()
	{
		EventRouter.SubscribeTo<LicenseTokenRevokedEvent>(new System.Action<LicenseTokenRevokedEvent>(OnLicenseTokenRevoked));
		EventRouter.SubscribeTo<SystemEnabledEvent>(new System.Action<SystemEnabledEvent>(OnSystemEnabled));
		EventRouter.SubscribeTo<SystemDisabledEvent>(new System.Action<SystemDisabledEvent>(OnSystemDisabled));
	}

	private void OnLicenseTokenRevoked(LicenseTokenRevokedEvent revokedEvent)
	{
		if (isSystemEnabled)
		{
			// Publishing only while enabled avoids a second disable event. The server message is
			// forwarded in both cases.
			EventRouter.Publish(new SystemDisabledEvent(false));
		}
		ServiceLocator.Get<af>().mv(revokedEvent.MessageFromServer);
	}

	private void OnSystemEnabled(SystemEnabledEvent enabledEvent)
	{
		this.isSystemEnabled = true;
	}

	private void OnSystemDisabled(SystemDisabledEvent disabledEvent)
	{
		this.isSystemEnabled = false;
	}
}

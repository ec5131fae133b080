/*
 * A routed event carrying the message a license server sent when revoking a client's token; it
 * supplies no event summary.
 */
namespace JalsaLix.Model.Client;

using nCrunch.Common.EventPiping;

public class LicenseTokenRevokedEvent : RoutedEvent
{
    public LicenseTokenRevokedEvent(string messageFromServer)
    {
        MessageFromServer = messageFromServer;
    }

    public string MessageFromServer { get; private set; }

    protected override string GetEventSummary() => null;
}

/*
 * Routed event carrying a message string; its event summary is null.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.VSAddIn
{
  public class LicenseNotificationNeededEvent : RoutedEvent
  {
    public LicenseNotificationNeededEvent(string message)
    {
      Message = message;
    }

    public string Message { get; private set; }

    protected override string GetEventSummary()
    {
      return null;
    }
  }
}

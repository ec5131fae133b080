/*
 * Routed event type whose summary is always null.
 */
namespace nCrunch.VSAddIn.UI.CornerPopupWindow
{
  using nCrunch.Common.EventPiping;

  public class CornerPopupHiddenEvent : RoutedEvent
  {
    protected override string GetEventSummary()
    {
      return null;
    }
  }
}

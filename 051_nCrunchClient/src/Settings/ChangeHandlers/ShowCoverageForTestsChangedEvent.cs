/*
 * Routed event with no payload whose summary is null.
 */
namespace nCrunch.Client.Settings.ChangeHandlers;

using nCrunch.Common.EventPiping;

public class ShowCoverageForTestsChangedEvent : RoutedEvent
{
    protected override string GetEventSummary()
    {
        return null;
    }
}

/*
 * Payload-free event derived from SharedEvent that returns a null summary.
 */
namespace nCrunch.Client.Settings.ChangeHandlers;

using nCrunch.Common.EventPiping;

public class TestsToExecuteAutomaticallySettingChangedEvent : SharedEvent
{
    protected override string GetEventSummary()
    {
        return null;
    }
}

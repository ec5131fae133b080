/*
 * When its setting changes, publishes an AlignOutOfDateStatusWithImpactStatusChangedEvent through
 * the event router and ignores the project path and both values; the event carries no data and
 * gives a null summary.
 */
namespace nCrunch.Client.Settings.ChangeHandlers;

using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Settings;

public class AlignOutOfDateStatusWithImpactStatusChangeHandler : ISettingChangeHandler
{
    public void OnSettingValueChanged(FilePath applicableComponentProjectFilePath, object oldValue, object newValue)
    {
        EventRouter.Publish(new AlignOutOfDateStatusWithImpactStatusChangedEvent());
    }
}

public class AlignOutOfDateStatusWithImpactStatusChangedEvent : RoutedEvent
{
    protected override string GetEventSummary()
    {
        return null;
    }
}

/*
 * Handles a change of the project config storage path by publishing an event with the old and new
 * path strings, followed by a system reset request.
 */
namespace nCrunch.Client.Settings.ChangeHandlers;

using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Settings;
using nCrunch.Core.Events;

public class ProjectConfigStoragePathChangeHandler : ISettingChangeHandler
{
    public void OnSettingValueChanged(FilePath applicableComponentProjectFilePath, object oldValue, object newValue)
    {
        // Both values are cast to string; the path event goes out before the reset request.
        EventRouter.Publish(new ProjectConfigStoragePathChangedEvent((string)oldValue, (string)newValue));
        EventRouter.Publish(new SystemResetRequiredEvent());
    }
}

/// <summary>
/// Immutable event holding the previous and new storage path, with a null summary.
/// </summary>
public class ProjectConfigStoragePathChangedEvent : RoutedEvent
{
    public ProjectConfigStoragePathChangedEvent(string oldValue, string newValue)
    {
        OldValue = oldValue;
        NewValue = newValue;
    }

    public string OldValue { get; }
    public string NewValue { get; }

    protected override string GetEventSummary()
    {
        return null;
    }
}

/*
 * Publishes a MetricsExclusionsUpdatedEvent on every change of its setting; the project path and
 * the old and new values are not used.
 */
namespace nCrunch.Client.Settings.ChangeHandlers;

using nCrunch.Client.UI.MetricsTree;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Settings;

public class MetricsExclusionsUpdateChangeHandler : ISettingChangeHandler
{
    public void OnSettingValueChanged(FilePath applicableComponentProjectFilePath, object oldValue, object newValue)
    {
        EventRouter.Publish(new MetricsExclusionsUpdatedEvent());
    }
}

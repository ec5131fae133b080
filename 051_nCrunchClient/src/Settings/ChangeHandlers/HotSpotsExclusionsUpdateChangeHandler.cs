/*
 * Publishes a MetricsExclusionsUpdatedEvent whenever its setting changes, the same event the
 * metrics exclusions handler raises; the arguments are ignored.
 */
namespace nCrunch.Client.Settings.ChangeHandlers;

using nCrunch.Client.UI.MetricsTree;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Settings;

public class HotSpotsExclusionsUpdateChangeHandler : ISettingChangeHandler
{
    public void OnSettingValueChanged(FilePath applicableComponentProjectFilePath, object oldValue, object newValue)
    {
        EventRouter.Publish(new MetricsExclusionsUpdatedEvent());
    }
}

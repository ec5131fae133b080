/*
 * Publishes an IdeRestartRequiredEvent on every change of the setting it handles, without looking
 * at the project path or the values.
 */
namespace nCrunch.Client.Settings.ChangeHandlers;

using nCrunch.Client.Model.ModelEvents;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Settings;

public class IdeRestartChangeHandler : ISettingChangeHandler
{
    public void OnSettingValueChanged(FilePath applicableComponentProjectFilePath, object oldValue, object newValue)
    {
        EventRouter.Publish(new IdeRestartRequiredEvent());
    }
}

/*
 * Publishes a UIColorConfigurationChangedEvent on every change of its setting; the project path
 * and the old and new values are ignored.
 */
namespace nCrunch.Client.Settings.ChangeHandlers;

using nCrunch.Client.UI;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Settings;

public class UIColorConfigurationChangeHandler : ISettingChangeHandler
{
    public void OnSettingValueChanged(FilePath applicableComponentProjectFilePath, object oldValue, object newValue)
    {
        EventRouter.Publish(new UIColorConfigurationChangedEvent());
    }
}

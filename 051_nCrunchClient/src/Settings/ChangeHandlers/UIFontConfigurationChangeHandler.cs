/*
 * Publishes a UIFontConfigurationChangedEvent on every change of its setting, ignoring the project
 * path and both values.
 */
namespace nCrunch.Client.Settings.ChangeHandlers;

using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Settings;

public class UIFontConfigurationChangeHandler : ISettingChangeHandler
{
    public void OnSettingValueChanged(FilePath applicableComponentProjectFilePath, object oldValue, object newValue)
    {
        EventRouter.Publish(new UIFontConfigurationChangedEvent());
    }
}

/*
 * Publishes a StatusIconNeedsRefreshEvent each time its setting changes, ignoring the project path
 * and the old and new values.
 */
namespace nCrunch.Client.Settings.ChangeHandlers;

using nCrunch.Client.UI.EngineState;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Settings;

public class StatusIconRefreshChangeHandler : ISettingChangeHandler
{
    public void OnSettingValueChanged(FilePath applicableComponentProjectFilePath, object oldValue, object newValue)
    {
        EventRouter.Publish(new StatusIconNeedsRefreshEvent());
    }
}

/*
 * On a change, publishes a SystemResetRequiredEvent and then a VisibleConfigRefreshRequiredEvent,
 * in that order, whichever project or values are involved.
 */
namespace nCrunch.Client.Settings.ChangeHandlers;

using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Settings;
using nCrunch.Core.Events;

public class IgnoreComponentChangeHandler : ISettingChangeHandler
{
    public void OnSettingValueChanged(FilePath applicableComponentProjectFilePath, object oldValue, object newValue)
    {
        EventRouter.Publish(new SystemResetRequiredEvent());
        EventRouter.Publish(new VisibleConfigRefreshRequiredEvent());
    }
}

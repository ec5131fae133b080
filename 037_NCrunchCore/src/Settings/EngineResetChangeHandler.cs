/*
 * Reacts to any setting change, whatever its path or values, by publishing a new
 * SystemResetRequiredEvent through EventRouter.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Common.Settings;
using nCrunch.Core.Events;

namespace nCrunch.Core.Settings
{
    public class EngineResetChangeHandler : ISettingChangeHandler
    {
        public void OnSettingValueChanged(nCrunch.Common.IO.FilePath applicableComponentProjectFilePath, object oldValue, object newValue)
        {
            EventRouter.Publish(new SystemResetRequiredEvent());
        }
    }
}

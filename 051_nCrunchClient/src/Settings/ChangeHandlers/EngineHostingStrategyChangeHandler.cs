/*
 * Picks which event to publish when the engine hosting strategy changes, looking only at the
 * previous value and never at the new one.
 */
namespace nCrunch.Client.Settings.ChangeHandlers;

using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Settings;
using nCrunch.Core.Events;

public class EngineHostingStrategyChangeHandler : ISettingChangeHandler
{
    public void OnSettingValueChanged(FilePath applicableComponentProjectFilePath, object oldValue, object newValue)
    {
        // Leaving in-IDE hosting requests an IDE restart; moving away from any other strategy only
        // requests a system reset.
        if ((EngineHostingStrategy)oldValue == EngineHostingStrategy.HostInsideIDE)
            EventRouter.Publish(new IdeRestartRequiredEvent());
        else
            EventRouter.Publish(new SystemResetRequiredEvent());
    }
}

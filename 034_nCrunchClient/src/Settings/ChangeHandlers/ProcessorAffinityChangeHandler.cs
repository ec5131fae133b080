/*
 * Reacts to any change of the processor affinity setting by reapplying core affinity to all
 * threads through the service-located affinitiser, then publishing a system reset event. The
 * project path and both values are ignored.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common;
using nCrunch.Core.Events;
using nCrunch.Core.Settings;
using nCrunch.Core.Threading;
using nCrunch.Common.Settings;
using nCrunch.Common.Threading;

namespace nCrunch.Client.Settings.ChangeHandlers
{
    public class ProcessorAffinityChangeHandler : ISettingChangeHandler
    {
        public void OnSettingValueChanged(FilePath applicableComponentProjectFilePath, object oldValue, object newValue)
        {
            ServiceLocator.Get<ICpuCoreAffinitiser>().ApplyProcessorAffinityToAllThreads();
            EventRouter.Publish(new SystemResetRequiredEvent());
        }
    }
}

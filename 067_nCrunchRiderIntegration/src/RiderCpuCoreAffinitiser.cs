/*
 * Sets the current process's CPU core affinity from client settings. An engine process gets the
 * mask assigned to nCrunch. Any other process gets the mask assigned to the IDE, and that mask is
 * also applied to the parent process whose ID is read from an environment variable. The first
 * apply call subscribes to changes of both settings, so later edits reapply the affinity. The last
 * mask applied is kept statically and returned as the contextual affinity. The thread-level
 * methods do nothing here.
 */
using System.Diagnostics;
using nCrunch.Client;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Common.Process;
using nCrunch.Common.Threading;
using nCrunch.Core;
using nCrunch.Core.Settings;

namespace nCrunch.RiderIntegration
{
    public class RiderCpuCoreAffinitiser : ICpuCoreAffinitiser
    {
        private bool _isSubscribed;
        private bool _isEngineProcess;
        /// <summary>
        /// Static, so it is shared by all instances; it stays zero until the first apply call.
        /// </summary>
        private static ulong _currentProcessAffinity;
        
        private void ensureChangeEventsAreSubscribedTo()
        {
            if (_isSubscribed)
                return;

            // Set before subscribing so repeated apply calls add the handlers only once.
            _isSubscribed = true;

            var clientSettings = ServiceLocator.TryGet<ClientSettings>();
            // A change to either setting reapplies affinity using the engine flag stored by the
            // latest apply call.
            EventRouter.SubscribeTo<SettingValueChangedEvent>(e => ApplyRiderCoreAffinity(_isEngineProcess), EventSubscriptionThread.EventFiredThread, clientSettings.CPUCoresAssignedToNCrunch.Id);
            EventRouter.SubscribeTo<SettingValueChangedEvent>(e => ApplyRiderCoreAffinity(_isEngineProcess), EventSubscriptionThread.EventFiredThread, clientSettings.CPUCoresAssignedToIde.Id);
        }
        
        public void MarkUIThread()
        {
            LoggingHelper.CustomThreadName = "RiderUI";
        }

        public void ApplyRiderCoreAffinity(bool isEngineProcess)
        {
            // Stored before subscribing, because the change handlers read this field.
            _isEngineProcess = isEngineProcess;
            ensureChangeEventsAreSubscribedTo();
            
            if (isEngineProcess)
            {
                _currentProcessAffinity = ServiceLocator.Get<ClientSettings>().CPUCoresAssignedToNCrunch.Get().CoreMask;
                SetProcessCoreAffinity(Process.GetCurrentProcess(), _currentProcessAffinity, false);
            }
            else
            {
                _currentProcessAffinity = ServiceLocator.Get<ClientSettings>().CPUCoresAssignedToIde.Get().CoreMask;
                SetProcessCoreAffinity(Process.GetCurrentProcess(), _currentProcessAffinity, false);
                
                var parentProcess = Process.GetProcessById(int.Parse(System.Environment.GetEnvironmentVariable("RESHARPER_HOST_PARENT_PROCESS_PID")));
                SetProcessCoreAffinity(parentProcess, _currentProcessAffinity, false);
            }
        }

        public void ApplyProcessorAffinityToAllThreads()
        {
        }

        public void AssignNCrunchAffinityToCurrentThread()
        {
        }

        public void RestoreNormalAffinityToCurrentThread()
        {
        }
        
        public void SetProcessCoreAffinity(System.Diagnostics.Process process, ulong processorAffinity, bool targetProcessIsX86)
        {
            // The parameters are passed unchanged to the client affinitiser.
            ClientCpuCoreAffinitiser.DoSetProcessCoreAffinity(process, processorAffinity, targetProcessIsX86);
        }
        
        public ulong GetContextualCoreAffinity()
        {
            return _currentProcessAffinity;
        }
    }
}

/*
 * Stands in for a HostedEngine by forwarding each overridden member to
 * RemoteProxyCommunicator.Invoke. Each call is identified by the calling method's name from
 * MethodBase.GetCurrentMethod, with its arguments packed positionally into an object array.
 * Property accessors are forwarded under their accessor names, such as get_IdeDescriptor. Replies
 * are cast from object, so a reply of another type fails at the cast. RemoteProxyCommunicator must
 * be assigned before any member is used, or the calls throw.
 */
using System.Reflection;
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.Common.Ipc;
using nCrunch.Common.IO;

namespace nCrunch.Client.EngineHosting
{
    public class HostedEngineProxy : HostedEngine, ICompositionProxyCommunicator
    {
        protected override IEventPreserializer CreateEventPump(string ipcName)
        {
            // The returned object is cast to IEventPreserializer.
            return (IEventPreserializer) RemoteProxyCommunicator.Invoke(MethodBase.GetCurrentMethod().Name, new[] { ipcName });
        }

        public override void EnableEngine()
        {
            // Parameterless members pass null instead of an empty argument array.
            RemoteProxyCommunicator.Invoke(MethodBase.GetCurrentMethod().Name, null);
        }

        public override void SetOwnerProcessId(int ownerProcessId)
        {
            RemoteProxyCommunicator.Invoke(MethodBase.GetCurrentMethod().Name, new object[] { ownerProcessId });
        }

        public override void Initialise(IDEDescriptor? ideDescriptor, string engineInitialiserQualifiedTypeName, FilePath solutionFilePath, bool monitorExecution, bool readOnlyConfig, UIState uiState, FilePath[] assembliesResidentInIDE)
        {
            // Arguments follow the declared parameter order, since only position identifies them.
            RemoteProxyCommunicator.Invoke(MethodBase.GetCurrentMethod().Name, new object[] { ideDescriptor, engineInitialiserQualifiedTypeName, solutionFilePath, monitorExecution, readOnlyConfig, uiState, assembliesResidentInIDE });
        }

        public override void StartEventPump(string ipcName)
        {
            RemoteProxyCommunicator.Invoke(MethodBase.GetCurrentMethod().Name, new object[] { ipcName });
        }

        public override IDEDescriptor? IdeDescriptor
        {
            // Inside an accessor the current method name is the accessor's own, for example
            // get_IdeDescriptor or set_IdeDescriptor.
            get => (IDEDescriptor?) RemoteProxyCommunicator.Invoke(MethodBase.GetCurrentMethod().Name, null);
            set => RemoteProxyCommunicator.Invoke(MethodBase.GetCurrentMethod().Name, new object[] { value });
        }

        public override bool IsHostedInSatelliteProcess
        {
            // Unboxes the reply to bool, so a null reply throws.
            get => (bool) RemoteProxyCommunicator.Invoke(MethodBase.GetCurrentMethod().Name, null);
            set => RemoteProxyCommunicator.Invoke(MethodBase.GetCurrentMethod().Name, new object[] { value });
        }

        public IRemoteProxyCommunicator RemoteProxyCommunicator { get; set; }
    }
}

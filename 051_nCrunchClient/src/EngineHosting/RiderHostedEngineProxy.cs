/*
 * Stands in for a remote HostedEngine: each overridden member forwards to RemoteProxyCommunicator
 * with the current method's name and its arguments in an object array, and casts any result back.
 * RemoteProxyCommunicator must be set before any member is used.
 */
using System.Reflection;
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Ipc;

namespace nCrunch.Client.EngineHosting
{
    public class RiderHostedEngineProxy : HostedEngine, ICompositionProxyCommunicator
    {
        protected override IEventPreserializer CreateEventPump(string ipcName)
        {
            return (IEventPreserializer) RemoteProxyCommunicator.Invoke(MethodBase.GetCurrentMethod()!.Name, new[] { ipcName });
        }

        public override void EnableEngine()
        {
            RemoteProxyCommunicator.Invoke(MethodBase.GetCurrentMethod()!.Name, null);
        }

        public override void SetOwnerProcessId(int ownerProcessId)
        {
            // The int is boxed into the argument array.
            RemoteProxyCommunicator.Invoke(MethodBase.GetCurrentMethod()!.Name, new object[] { ownerProcessId });
        }

        public override void Initialise(IDEDescriptor? ideDescriptor, string engineInitialiserQualifiedTypeName, FilePath solutionFilePath, bool monitorExecution, bool readOnlyConfig, UIState uiState, FilePath[] assembliesResidentInIDE)
        {
            // Arguments go in parameter order; an IDEDescriptor? without a value is boxed as null.
            RemoteProxyCommunicator.Invoke(MethodBase.GetCurrentMethod()!.Name, new object[] { ideDescriptor, engineInitialiserQualifiedTypeName, solutionFilePath, monitorExecution, readOnlyConfig, uiState,
                assembliesResidentInIDE });
        }

        public override void StartEventPump(string ipcName)
        {
            RemoteProxyCommunicator.Invoke(MethodBase.GetCurrentMethod()!.Name, new object[] { ipcName });
        }

        public override IDEDescriptor? IdeDescriptor
        {
            // Inside an accessor the current method is get_IdeDescriptor or set_IdeDescriptor, and
            // those names are what the remote side receives.
            get => (IDEDescriptor?) RemoteProxyCommunicator.Invoke(MethodBase.GetCurrentMethod()!.Name, null);
            set => RemoteProxyCommunicator.Invoke(MethodBase.GetCurrentMethod()!.Name, new object[] { value });
        }

        public override bool IsHostedInSatelliteProcess
        {
            // The result is unboxed to bool, so a null reply throws.
            get => (bool) RemoteProxyCommunicator.Invoke(MethodBase.GetCurrentMethod()!.Name, null);
            set => RemoteProxyCommunicator.Invoke(MethodBase.GetCurrentMethod()!.Name, new object[] { value });
        }

        public IRemoteProxyCommunicator RemoteProxyCommunicator { get; set; }
    }
}

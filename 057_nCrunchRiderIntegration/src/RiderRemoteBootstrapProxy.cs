/*
 * Stands in for RiderRemoteBootstrap on the host side. Each overridden public method sends its own
 * name and arguments through RemoteProxyCommunicator and, where a value is expected, casts the
 * reply. Because the name comes from reflection on the current method, renaming a method here also
 * renames the remote call.
 */
using nCrunch.Common.Ipc;

namespace nCrunch.RiderIntegration
{
    public class RiderRemoteBootstrapProxy : RiderRemoteBootstrap, ICompositionProxyCommunicator
    {
        public override void StartEngine(Common.IO.FilePath solutionPath)
        {
            RemoteProxyCommunicator.Invoke(System.Reflection.MethodBase.GetCurrentMethod().Name, new object[] { solutionPath });
        }

        public override void SetOwnerProcessId(int ownerProcessId)
        {
	        RemoteProxyCommunicator.Invoke(System.Reflection.MethodBase.GetCurrentMethod().Name, new object[] { ownerProcessId });
        }

        public override void StartEventPump(string ipcName)
        {
            RemoteProxyCommunicator.Invoke(System.Reflection.MethodBase.GetCurrentMethod().Name, new object[] { ipcName });
        }

        public override void Shutdown()
        {
            RemoteProxyCommunicator.Invoke(System.Reflection.MethodBase.GetCurrentMethod().Name, null);
        }
        
        public override string GetRemoteEngineAssemblyVersion()
        {
            return (string)RemoteProxyCommunicator.Invoke(System.Reflection.MethodBase.GetCurrentMethod().Name, null);
        }

        public override bool IsSolutionFullyLoaded()
        {
            return (bool)RemoteProxyCommunicator.Invoke(System.Reflection.MethodBase.GetCurrentMethod().Name, null);
        }
        
        /// <summary>
        /// Must be set before any overridden method is called.
        /// </summary>
        public IRemoteProxyCommunicator RemoteProxyCommunicator { get; set; }
    }
}

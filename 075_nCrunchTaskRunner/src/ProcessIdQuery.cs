/*
 * Reports the task process's id. The base class reads it locally, while the proxy subclass
 * forwards the call by name through its RemoteProxyCommunicator.
 */
using System.Diagnostics;
using nCrunch.Common.Ipc;

namespace nCrunch.TaskRunner
{
    public class ProcessIdQuery
    {
        public virtual int GetProcessId()
        {
            return Process.GetCurrentProcess().Id;
        }
    }

    public class ProcessIdQueryProxy : ProcessIdQuery, ICompositionProxyCommunicator
    {
        public override int GetProcessId()
        {
            return (int)RemoteProxyCommunicator.Invoke("GetProcessId", null);
        }

        public IRemoteProxyCommunicator RemoteProxyCommunicator { get; set; }
    }
}

/*
 * Provides the current process id, with a subclass that forwards the same call to another process
 * through a remote communicator.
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
            // Passes null for the arguments. This works only while the remote method takes no
            // parameters, because Invoke reads one argument per declared parameter.
            return (int) RemoteProxyCommunicator.Invoke("GetProcessId", null);
        }

        public IRemoteProxyCommunicator RemoteProxyCommunicator { get; set; }
    }
}

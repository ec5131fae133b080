/*
 * Exposes a settable remote proxy communicator, so implementers can have one attached or replaced
 * later.
 */
namespace nCrunch.Common.Ipc
{
    public interface ICompositionProxyCommunicator
    {
        IRemoteProxyCommunicator RemoteProxyCommunicator { get; set; }
    }
}

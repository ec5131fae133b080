/*
 * Defines the callback a runner process makes once its remoting endpoints are registered.
 */
namespace nCrunch.TaskRunner
{
    public interface IExternalProcessCallbackHandler
    {
        void AcceptCallback(string externalProcessId, string remoteUri, string environmentUri, string channelName, int physicalProcessId );
    }
}

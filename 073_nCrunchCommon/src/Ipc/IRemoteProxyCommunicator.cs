/*
 * Contract for calling a method by its string name with any number of arguments, returning an
 * untyped object.
 */
namespace nCrunch.Common.Ipc
{
    public interface IRemoteProxyCommunicator
    {
        object Invoke(string methodName, params object[] args);
    }
}

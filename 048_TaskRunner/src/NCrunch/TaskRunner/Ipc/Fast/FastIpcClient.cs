/*
 * Client end of a length-prefixed IPC channel: it owns one IpcStream (opened with false, where the
 * server passes true), connects it, and hands out proxies for remote types. Each
 * CreateRemoteInstance call wraps that same stream in a new FastIpcRequestHandler and gives it,
 * with the contract and string-caching flag, to RemoteInstance, which builds the proxy. Dispose
 * disposes the one shared stream, so every proxy made from this client loses its channel with it.
 */
using System;
using System.Threading;
using nCrunch.Common.IO;
using nCrunch.Common.Serialization;
using nCrunch.TaskRunner.Ipc;

namespace nCrunch.TaskRunner.Ipc.Fast
{
    public class FastIpcClient : IPipeClient
    {
        private SerializationContract _contract;
        private IpcStream _stream;
        private bool _stringCachingAllowed;

        public FastIpcClient(SerializationContract contract, bool stringCachingAllowed, string ipcName)
        {
            _stringCachingAllowed = stringCachingAllowed;
            _contract = contract;
            _stream = new IpcStream(ipcName, false);
        }

        public void Dispose()
        {
            _stream.Dispose();
        }

        public void Connect()
        {
            _stream.Connect();
        }

        public void Connect(int timeoutInMilliseconds)
        {
            Connect(timeoutInMilliseconds, null);
        }

        public void Connect(int timeoutInMilliseconds, WaitHandle cancellationWaitHandle)
        {
            _stream.Connect(timeoutInMilliseconds, cancellationWaitHandle);
        }

        public T CreateRemoteInstance<T>(FilePath taskAssemblyFilePath, Action<object> outOfBandMessageHandler)
        {
            // The proxy is found by the name of typeof(T), then cast to T, so T must be a type the
            // proxy implements or derives from, else InvalidCastException.
            var instance = new RemoteInstance(typeof (T), new FastIpcRequestHandler(_stream), _contract, _stringCachingAllowed, taskAssemblyFilePath, outOfBandMessageHandler);
            return (T)instance.Instance;
        }

        public object CreateRemoteInstance(Type remoteInstanceType, FilePath taskAssemblyFilePath, Action<object> outOfBandMessageHandler)
        {
            var instance = new RemoteInstance(remoteInstanceType, new FastIpcRequestHandler(_stream), _contract, _stringCachingAllowed, taskAssemblyFilePath, outOfBandMessageHandler);
            return instance.Instance;
        }

        public void TestConnection()
        {
            // This client offers no connection test or reset, so callers through IPipeClient get
            // NotSupportedException from both.
            throw new NotSupportedException();
        }

        public void ResetConnection()
        {
            throw new NotSupportedException();
        }
    }
}

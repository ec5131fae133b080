/*
 * Hosts one FastIpcServer under a given name, with a contract listing McpIpcEndpoint and FilePath
 * so those types can be exchanged over the pipe. Start and Dispose share a lock, and once Dispose
 * clears the server a later Start can create a new one.
 */
using System;
using nCrunch.Common;
using nCrunch.Common.Logging;
using nCrunch.Common.Serialization;
using nCrunch.TaskRunner.Ipc;
using nCrunch.TaskRunner.Ipc.Fast;

namespace nCrunch.Client.MCP
{
    public class McpIpcServer : IDisposable
    {
        private readonly object _syncRoot = new object();
        private IPipeServer _server;

        public static SerializationContract CreateSerializationContract()
        {
            return new SerializationContract(new[]
                {
                    typeof (McpIpcEndpoint),
                    typeof (nCrunch.Common.IO.FilePath)
                },
                true,
                false);
        }

        public void Start(string ipcName)
        {
            if (ipcName.IsEmptyOrNull())
                throw new ArgumentException("MCP IPC name must be specified");

            lock (_syncRoot)
            {
                // A second Start while a server exists is ignored, even when it passes a different
                // name.
                if (_server != null)
                    return;

                _server = new FastIpcServer(CreateSerializationContract(), ipcName, true);
                Logger.LogLine(LogVerbosity.Diagnostic, "NCrunch MCP IPC server is listening on " + ipcName);
            }
        }

        public void Dispose()
        {
            lock (_syncRoot)
            {
                if (_server == null)
                    return;

                _server.Dispose();
                _server = null;
            }
        }
    }
}

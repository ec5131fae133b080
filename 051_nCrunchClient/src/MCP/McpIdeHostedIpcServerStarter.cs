/*
 * Starts the MCP IPC server once the engine reports it is initialised, but only when the
 * environment names an IPC channel for IDE-hosted mode. A flag set under a lock means repeated
 * events request the start at most once. The start itself is handed to a thread from
 * IThreadFactory instead of running in the event handler.
 */
using System;
using nCrunch.Client.EngineHosting;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Common.Threading;

namespace nCrunch.Client.MCP
{
    internal class McpIdeHostedIpcServerStarter
    {
        private readonly McpIpcServer _ipcServer;
        private bool _ipcServerStartRequested;
        private readonly object _syncRoot = new object();

        public McpIdeHostedIpcServerStarter(McpIpcServer ipcServer)
        {
            _ipcServer = ipcServer;
            EventRouter.SubscribeTo<EngineInitialisedEvent>(_ => startIpcServer());
        }

        private void startIpcServer()
        {
            var ipcName = McpIdeHostedEnvironment.GetIpcNameForCurrentProcess();
            if (ipcName.IsEmptyOrNull())
                return;

            lock (_syncRoot)
            {
                if (_ipcServerStartRequested)
                    return;

                _ipcServerStartRequested = true;
            }

            ServiceLocator.Get<IThreadFactory>().CreateThread(() => startIpcServerOnBackgroundThread(ipcName), "McpIdeHostedIpcServerStarter");
        }

        private void startIpcServerOnBackgroundThread(string ipcName)
        {
            try
            {
                _ipcServer.Start(ipcName);
            }
            catch (Exception ex)
            {
                // Failures are only logged and the request flag stays set, so a later
                // EngineInitialisedEvent does not retry.
                Logger.LogLine(LogVerbosity.Diagnostic, "Failed to start NCrunch MCP IPC server: " + ex);
            }
        }
    }
}

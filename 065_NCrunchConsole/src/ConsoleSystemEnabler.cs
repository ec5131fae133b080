/*
 * Links router events to system enabling and to starting the MCP IPC server for the console run.
 * Constructor subscriptions turn a SystemEnableAttemptedEvent into at most one SystemEnabledEvent
 * until a SystemDisabledEvent clears the flag, and start the server on the first
 * EngineInitialisedEvent when an IPC name was given.
 */
using nCrunch.Client;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.MCP;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Core;
using nCrunch.Core.Events;
using nCrunch.Core.Logging;
using nCrunch.Core.ProcessManagement;
using nCrunch.Core.WorkspaceManagement;
using nCrunch.VSAddIn;

namespace NCrunch.Console
{
    class ConsoleSystemEnabler
    {
        private readonly string? _initialisationActionQualifiedTypeName;
        private readonly string? _mcpIpcName;
        private bool _systemEnabled;
        private bool _mcpIpcServerStarted;

        public ConsoleSystemEnabler(string initialisationActionQualifiedTypeName, string? mcpIpcName = null)
        {
            // A null type name falls back to the assembly-qualified name of
            // DefaultSupplementaryEngineInitialiser, which systemEnableAttempted later passes on
            // with the null-forgiving operator.
            _initialisationActionQualifiedTypeName = initialisationActionQualifiedTypeName ?? typeof(DefaultSupplementaryEngineInitialiser).AssemblyQualifiedName;
            _mcpIpcName = mcpIpcName;
            EventRouter.SubscribeTo<SystemEnableAttemptedEvent>(_ => systemEnableAttempted());
            EventRouter.SubscribeTo<SystemDisabledEvent>(_ => _systemEnabled = false);
            EventRouter.SubscribeTo<EngineInitialisedEvent>(_ => startMcpIpcServer());
        }

        private void systemEnableAttempted()
        {
            if (_systemEnabled)
            {
                return;
            }
            _systemEnabled = true;
            EventRouter.Publish(new SystemEnabledEvent(new SystemEnableData(
                null,
                _initialisationActionQualifiedTypeName!, 
                true,
                true)));
        }

        private void startMcpIpcServer()
        {
            // An empty or null IPC name means no server is started, and the flag makes repeated
            // engine initialisations do nothing.
            if (_mcpIpcServerStarted || _mcpIpcName.IsEmptyOrNull())
            {
                return;
            }

            _mcpIpcServerStarted = true;
            ServiceLocator.Get<McpIpcServer>()
                .Start(_mcpIpcName);
        }
    }

}

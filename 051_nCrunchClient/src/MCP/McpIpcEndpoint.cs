/*
 * Exposes MCP operations across IPC. McpIpcEndpoint runs each operation in the engine process
 * through McpSessionManager and McpControlSurface. McpIpcEndpointProxy overrides every method to
 * forward the call by name to the remote side. Tool definitions and tool results cross the
 * boundary as JSON strings.
 */
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using nCrunch.Common;
using nCrunch.Common.Ipc;
using nCrunch.Common.IO;

namespace nCrunch.Client.MCP
{
    public class McpIpcEndpointProxy : McpIpcEndpoint, ICompositionProxyCommunicator
    {
        public IRemoteProxyCommunicator RemoteProxyCommunicator { get; set; }

        public override string StartSession(FilePath solutionOrProjectPath)
        {
            // The remote call is keyed by the current method's name, so each override must keep
            // the same name as the base method it forwards.
            return (string)RemoteProxyCommunicator.Invoke(MethodBase.GetCurrentMethod().Name, solutionOrProjectPath);
        }

        public override int GetEngineProcessId()
        {
            return (int)RemoteProxyCommunicator.Invoke(MethodBase.GetCurrentMethod().Name);
        }

        public override string GetToolDefinitionsJson()
        {
            return (string)RemoteProxyCommunicator.Invoke(MethodBase.GetCurrentMethod().Name);
        }

        public override string CallToolJson(string name, string argumentsJson)
        {
            return (string)RemoteProxyCommunicator.Invoke(MethodBase.GetCurrentMethod().Name, name, argumentsJson);
        }

        public override void Shutdown()
        {
            RemoteProxyCommunicator.Invoke(MethodBase.GetCurrentMethod().Name);
        }
    }

    public class McpIpcEndpoint
    {
        public virtual int GetEngineProcessId()
        {
            return System.Diagnostics.Process.GetCurrentProcess().Id;
        }

        public virtual string StartSession(FilePath solutionOrProjectPath)
        {
            // Returns only the session ID of the new external agent session for the given solution
            // or project path.
            return ServiceLocator.Get<McpSessionManager>().StartExternalAgentSession(solutionOrProjectPath, true).SessionId;
        }

        public virtual string GetToolDefinitionsJson()
        {
            return JsonConvert.SerializeObject(ServiceLocator.Get<McpControlSurface>().GetToolDefinitions());
        }

        public virtual string CallToolJson(string name, string argumentsJson)
        {
            // ExecuteToolCall receives the parsing and serialization as a delegate and returns the
            // JSON text it produces.
            return ServiceLocator.Get<McpSessionManager>().ExecuteToolCall(() =>
            {
                // A null argument string becomes an empty JSON object, while malformed JSON makes
                // JObject.Parse throw.
                var arguments = argumentsJson == null ? new JObject() : JObject.Parse(argumentsJson);
                return JsonConvert.SerializeObject(ServiceLocator.Get<McpControlSurface>().CallTool(name, arguments));
            });
        }

        public virtual void Shutdown()
        {
            ServiceLocator.Get<McpControlSurface>().Shutdown();
        }
    }
}

/*
 * RunningMcpStdioServer is a class fixture holding one MCP server without test mode and without
 * any session; McpStdioServerTests send it JSON-RPC lines over standard input and read its replies
 * line by line. These tests have no ordering, so each one checks something that holds whatever ran
 * before it on the same server. McpServerLifetimeTests start a fresh server in every test, because
 * each test ends its server. All three classes join the MCP collection, so xUnit runs them one
 * after another rather than in parallel with each other.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace nCrunch.Tests.MCP
{
    public sealed class RunningMcpStdioServer : IDisposable
    {
        internal McpServerProcess Server { get; } = new McpServerProcess();

        public void Dispose()
        {
            Server.Dispose();
        }
    }

    [Collection("MCP")]
    public class McpStdioServerTests : IClassFixture<RunningMcpStdioServer>
    {
        /// <summary>
        /// These are the four tools that work without a session, in the order tools/list is
        /// expected to list them first.
        /// </summary>
        private static readonly string[] HostTools = { "StartSession", "GetActiveSessions", "StopSession", "ShutdownServer" };
        private readonly McpServerProcess _server;

        public McpStdioServerTests(RunningMcpStdioServer server)
        {
            _server = server.Server;
        }

        /// <summary>
        /// A protocol version the server supports is echoed back. An unknown one, such as
        /// 1999-01-01, is answered with 2025-06-18.
        /// </summary>
        [Theory]
        [InlineData("2025-03-26", "2025-03-26")]
        [InlineData("1999-01-01", "2025-06-18")]
        public void InitializeAgreesOnAProtocolVersionAndOffersTools(string requested, string agreed)
        {
            var result = _server.Request("initialize", new JObject { ["protocolVersion"] = requested, ["capabilities"] = new JObject() })["result"];

            Assert.Equal(agreed, (string)result["protocolVersion"]);
            Assert.NotNull(result["capabilities"]["tools"]);
            Assert.Equal("NCrunch", (string)result["serverInfo"]["name"]);
        }

        [Fact]
        public void PingIsAnsweredAndNotificationsAreNot()
        {
            // A notification has no id, so it gets no reply. If it did get one, the following
            // Request would read that line and its id assertion would fail.
            _server.Send("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}");

            Assert.Equal(new JObject(), _server.Request("ping")["result"]);
        }

        [Fact]
        public void ToolsListOffersTheHostToolsAndEngineToolsThatNeedASessionId()
        {
            var tools = (JArray)_server.Request("tools/list")["result"]["tools"];
            var names = tools.Select(t => (string)t["name"]).ToArray();

            // Take(4) compares order as well as names.
            Assert.Equal(HostTools, names.Take(4));
            Assert.Contains("GetEngineStatusSummary", names);
            Assert.Contains("GetTestsCoveringLine", names);
            // Every tool other than the four host tools must list sessionId as its first required
            // argument.
            foreach (var tool in tools.Where(t => !HostTools.Contains((string)t["name"])))
                Assert.Equal("sessionId", (string)tool["inputSchema"]["required"][0]);
        }

        /// <summary>
        /// These are the JSON-RPC 2.0 codes: -32700 for truncated JSON, -32601 for an unknown
        /// method, -32602 for tools/call without a name, and -32600 for a batch array. The id is
        /// null where none could be read.
        /// </summary>
        [Theory]
        [InlineData("{\"jsonrpc\":\"2.0\",\"id\":70,\"method\":\"tools/li", null, -32700)]
        [InlineData("{\"jsonrpc\":\"2.0\",\"id\":71,\"method\":\"resources/list\"}", 71, -32601)]
        [InlineData("{\"jsonrpc\":\"2.0\",\"id\":72,\"method\":\"tools/call\",\"params\":{}}", 72, -32602)]
        [InlineData("[1,2]", null, -32600)]
        public void ProtocolFaultsAreAnsweredWithJsonRpcErrors(string message, int? id, int code)
        {
            // Send and NextLine are used directly because Request would assert a matching id.
            _server.Send(message);
            var response = JObject.Parse(_server.NextLine());

            // A JSON null id casts to a null int?.
            Assert.Equal(id, (int?)response["id"]);
            Assert.Equal(code, (int)response["error"]["code"]);
        }

        /// <summary>
        /// These cases include an empty sessionId, which counts as missing, an unknown session id,
        /// a missing solution file and an unknown tool name. Each is reported as a tool result with
        /// isError set, not as a JSON-RPC error.
        /// </summary>
        [Theory]
        [InlineData("GetEngineStatusSummary", "{}", "requires argument: sessionId")]
        [InlineData("RunTests", "{\"sessionId\":\"\"}", "requires argument: sessionId")]
        [InlineData("GetBuildErrors", "{\"sessionId\":\"0123\"}", "No active NCrunch engine session exists with ID: 0123")]
        [InlineData("StartSession", "{\"path\":\"/nonexistent/Missing.sln\"}", "does not exist")]
        [InlineData("NoSuchTool", "{}", "Unknown MCP tool: NoSuchTool")]
        public void ToolFailuresAreAnsweredAsErrorResults(string tool, string arguments, string message)
        {
            var result = _server.CallTool(tool, JObject.Parse(arguments));

            Assert.True((bool)result["isError"]);
            Assert.Contains(message, (string)result["content"][0]["text"]);
        }

        [Fact]
        public void GetActiveSessionsIsEmptyBeforeAnySessionStarts()
        {
            // The only StartSession call on this fixture's server fails, so the session list is
            // empty whichever order the tests run in.
            var result = _server.CallTool("GetActiveSessions");

            Assert.Null(result["isError"]);
            Assert.Equal(new JArray(), result["structuredContent"]["result"]);
        }
    }

    [Collection("MCP")]
    public class McpServerLifetimeTests
    {
        [Fact]
        public void ShutdownServerIsAnsweredAndThenTheServerExits()
        {
            using (var server = new McpServerProcess())
            {
                var result = server.CallTool("ShutdownServer")["structuredContent"]["result"];

                Assert.True((bool)result["shutdownRequested"]);
                Assert.Equal(0, (int)result["stoppedSessions"]);
                // A null here means the output stream ended, although a 60-second timeout with no
                // line would also return null.
                Assert.Null(server.NextLine());
                Assert.True(server.Process.WaitForExit(30000));
                Assert.Equal(0, server.Process.ExitCode);
            }
        }

        [Fact]
        public void ClosingInputEndsTheServerAfterItAnswersWhatCameBefore()
        {
            using (var server = new McpServerProcess())
            {
                server.Send("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"ping\"}");
                // Closing standard input ends the server's input after the ping, and the ping is
                // still expected to be answered.
                server.Process.StandardInput.Close();

                Assert.Equal(1, (int)JObject.Parse(server.NextLine())["id"]);
                Assert.True(server.Process.WaitForExit(30000));
                // An exit code of 0 means a normal exit, not a crash.
                Assert.Equal(0, server.Process.ExitCode);
            }
        }
    }
}

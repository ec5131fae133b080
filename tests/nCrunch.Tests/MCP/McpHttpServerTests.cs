/*
 * Tests the MCP server's HTTP transport against a real server process, started once per class by
 * RunningMcpHttpServer. The fixture picks a free port, passes the address and a shared secret on
 * the command line in test mode, and keeps the first output line. Requests are JSON-RPC posts sent
 * through McpServerProcess.Post with a bearer authorization header. Tests run in declaration order
 * because the last one shuts the server down. call wraps a tools/call request and fails the test,
 * showing the server's error output, if the tool reports an error.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using nCrunch.Tests.GridNode;
using Xunit;

namespace nCrunch.Tests.MCP
{
    public sealed class RunningMcpHttpServer : IDisposable
    {
        public const string Secret = "mcp-test-secret";

        public RunningMcpHttpServer()
        {
            Port = GridNodeProcess.FreePort();
            Server = new McpServerProcess("/http 127.0.0.1:" + Port + " " + Secret, testMode: true);
            // Read before any request is made, so tests can check the address the server
            // announces.
            ListeningLine = Server.NextLine();
        }

        public ushort Port { get; private set; }
        public string ListeningLine { get; private set; }
        internal McpServerProcess Server { get; private set; }

        public void Dispose()
        {
            Server.Dispose();
        }
    }

    [Collection("MCP")]
    [TestCaseOrderer("nCrunch.Tests.MCP.DeclarationOrderer", "nCrunch.Tests")]
    public class McpHttpServerTests : IClassFixture<RunningMcpHttpServer>
    {
        private readonly RunningMcpHttpServer _server;

        public McpHttpServerTests(RunningMcpHttpServer server)
        {
            _server = server;
        }

        [Theory]
        [InlineData("Bearer " + RunningMcpHttpServer.Secret, HttpStatusCode.OK)]
        [InlineData("Bearer wrong-secret", HttpStatusCode.Unauthorized)]
        [InlineData(null, HttpStatusCode.Unauthorized)]
        public void RequestsAreAnsweredOnlyWithTheSecret(string authorization, HttpStatusCode status)
        {
            // Checked in each case of the Theory, since any of them may run first.
            Assert.Equal("NCrunch MCP server listening on http://127.0.0.1:" + _server.Port + "/", _server.ListeningLine);

            // The same call is sent with the right secret, a wrong one and no header; only the
            // first reaches the tool, whose result is an empty array because no session has been
            // started yet.
            var response = McpServerProcess.Post(_server.Port, "{\"jsonrpc\":\"2.0\",\"id\":5,\"method\":\"tools/call\",\"params\":{\"name\":\"GetActiveSessions\"}}", authorization);

            Assert.Equal(status, response.Item1);
            if (status == HttpStatusCode.OK)
                Assert.Equal(new JArray(), JObject.Parse(response.Item2)["result"]["structuredContent"]["result"]);
        }

        [Fact]
        public void NotificationsAreAcceptedWithoutABody()
        {
            // A JSON-RPC message without an id is a notification, so the server answers 202
            // Accepted with an empty body.
            var response = McpServerProcess.Post(_server.Port, "{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}", "Bearer " + RunningMcpHttpServer.Secret);

            Assert.Equal(HttpStatusCode.Accepted, response.Item1);
            Assert.Equal("", response.Item2);
        }

        /// <summary>
        /// The last test of the class: the server exits.
        /// </summary>
        [Fact]
        public void ASessionServesTheEngineOverHttpUntilShutdownServer()
        {
            // The sample is copied for the session and its cache path moved into the server's
            // directory, so the run writes its cache there.
            var started = call("StartSession", new JObject { ["path"] = _server.Server.CopySample("Http"), ["configOverrides"] = new JObject { ["NCrunchCacheStoragePath"] = Path.Combine(_server.Server.Directory, "cache") } });
            // Waits up to 600000 ms, ten minutes, for the engine to finish.
            var summary = call("WaitForEngineWorkCompleted", new JObject { ["sessionId"] = started["sessionId"], ["timeoutMilliseconds"] = 600000 });
            var shutdown = call("ShutdownServer", new JObject());

            // The sample holds 3 tests, of which 1 fails.
            Assert.Equal(new[] { 3, 1 }, new[] { (int)summary["totalTestCount"], (int)summary["failingTestCount"] });
            // Shutdown must report exactly one engine process, the one the session started; Single
            // throws if there are more.
            Assert.Equal((int)started["engineProcessId"], (int)shutdown["engineProcessIds"].Single());
            Assert.True(_server.Server.Process.WaitForExit(30000));
            Assert.True(_server.Server.AllProcessesEnded());
        }

        /// <summary>
        /// Every request uses id 1. When the result carries isError, the assertion fails with the
        /// first content text and the server's error output; otherwise structuredContent.result is
        /// returned.
        /// </summary>
        private JToken call(string tool, JObject arguments)
        {
            var request = new JObject { ["jsonrpc"] = "2.0", ["id"] = 1, ["method"] = "tools/call", ["params"] = new JObject { ["name"] = tool, ["arguments"] = arguments } };
            var result = JObject.Parse(McpServerProcess.Post(_server.Port, request.ToString(), "Bearer " + RunningMcpHttpServer.Secret, 660).Item2)["result"];
            Assert.True(result["isError"] == null, (string)result["content"][0]["text"] + Environment.NewLine + _server.Server.Errors);
            return result["structuredContent"]["result"];
        }
    }
}

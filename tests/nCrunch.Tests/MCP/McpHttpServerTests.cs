using System;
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
            Server = new McpServerProcess("/http 127.0.0.1:" + Port + " " + Secret);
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
            Assert.Equal("NCrunch MCP server listening on http://127.0.0.1:" + _server.Port + "/", _server.ListeningLine);

            var response = McpServerProcess.Post(_server.Port, "{\"jsonrpc\":\"2.0\",\"id\":5,\"method\":\"tools/call\",\"params\":{\"name\":\"GetActiveSessions\"}}", authorization);

            Assert.Equal(status, response.Item1);
            if (status == HttpStatusCode.OK)
                Assert.Equal(new JArray(), JObject.Parse(response.Item2)["result"]["structuredContent"]["result"]);
        }

        [Fact]
        public void NotificationsAreAcceptedWithoutABody()
        {
            var response = McpServerProcess.Post(_server.Port, "{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}", "Bearer " + RunningMcpHttpServer.Secret);

            Assert.Equal(HttpStatusCode.Accepted, response.Item1);
            Assert.Equal("", response.Item2);
        }
    }
}

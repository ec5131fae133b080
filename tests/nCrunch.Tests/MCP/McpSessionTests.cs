using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace nCrunch.Tests.MCP
{
    /// <summary>
    /// One server run with an engine session on the sample solution, started when a test first
    /// needs it.
    /// </summary>
    public sealed class RunningMcpSession : IDisposable
    {
        private readonly Lazy<McpServerProcess> _server = new Lazy<McpServerProcess>(() => new McpServerProcess(testMode: true));
        private readonly Lazy<JToken> _started;

        public RunningMcpSession()
        {
            _started = new Lazy<JToken>(StartSession);
        }

        internal McpServerProcess Server => _server.Value;

        public JToken StartSession()
        {
            var result = Server.CallTool("StartSession", new
            {
                path = McpServerProcess.SamplePath("Sample.sln"),
                configOverrides = new { NCrunchCacheStoragePath = Path.Combine(Server.Directory, "cache") }
            }, 180);
            Assert.True(result["isError"] == null, result["content"][0]["text"] + Environment.NewLine + Server.Errors);
            return result["structuredContent"]["result"];
        }

        /// <summary>
        /// The first StartSession's result (its failure is kept for every later test).
        /// </summary>
        public JToken Started => _started.Value;

        public string SessionId => (string)Started["sessionId"];
        public int EngineProcessId => (int)Started["engineProcessId"];

        public void Dispose()
        {
            if (_server.IsValueCreated)
                _server.Value.Dispose();
        }
    }

    [Collection("MCP")]
    [TestCaseOrderer("nCrunch.Tests.MCP.DeclarationOrderer", "nCrunch.Tests")]
    public class McpSessionTests : IClassFixture<RunningMcpSession>
    {
        // Until the console tool (NCrunch.exe) lands in bin/ beside NCrunch.MCP.exe.
        private const string NeedsConsole = "needs NCrunch.exe";
        private const int EngineTimeoutSeconds = 600;
        private readonly RunningMcpSession _session;

        public McpSessionTests(RunningMcpSession session)
        {
            _session = session;
        }

        private JToken call(string tool, object arguments = null)
        {
            var parameters = JObject.FromObject(arguments ?? new object());
            parameters["sessionId"] = _session.SessionId;
            var result = _session.Server.CallTool(tool, parameters, EngineTimeoutSeconds + 60);
            Assert.True(result["isError"] == null, (string)result["content"]?[0]?["text"]);
            return result["structuredContent"]["result"];
        }

        [Fact(Skip = NeedsConsole)]
        public void StartSessionStartsTheConsoleInMcpCircularMode()
        {
            var result = _session.Started;

            Assert.True((bool)result["engineStarted"]);
            Assert.False(string.IsNullOrEmpty(_session.SessionId));
            var commandLine = File.ReadAllText("/proc/" + _session.EngineProcessId + "/cmdline").Split('\0');
            Assert.Contains(commandLine, a => a.EndsWith("NCrunch.exe"));
            Assert.Contains("/McpCircularMode", commandLine);
            Assert.Contains("/McpIpcName", commandLine);
        }

        [Fact(Skip = NeedsConsole)]
        public void GetActiveSessionsListsTheSession()
        {
            var sessions = _session.Server.CallTool("GetActiveSessions")["structuredContent"]["result"];

            Assert.Equal(_session.SessionId, (string)sessions.Single()["sessionId"]);
            Assert.Equal(McpServerProcess.SamplePath("Sample.sln"), (string)sessions.Single()["solutionPath"]);
            Assert.Equal(_session.EngineProcessId, (int)sessions.Single()["engineProcessId"]);
        }

        [Fact(Skip = NeedsConsole)]
        public void WaitForEngineWorkCompletedAndGetEngineStatusSummaryReportTheLoadedSample()
        {
            foreach (var summary in new[] { call("WaitForEngineWorkCompleted", new { timeoutMilliseconds = EngineTimeoutSeconds * 1000 }), call("GetEngineStatusSummary") })
            {
                Assert.Equal(2, (int)summary["loadedProjectCount"]);
                Assert.EndsWith("Sample.sln", (string)summary["solutionFilePath"]);
            }
        }

        [Fact(Skip = NeedsConsole)]
        public void GetBuildErrorsIsEmptyForTheSample()
        {
            Assert.Equal(new JArray(), call("GetBuildErrors"));
        }

        [Fact(Skip = NeedsConsole)]
        public void RunTestsRunsTheSelectedTestsAndGetTestDetailsGivesTheirResults()
        {
            call("SetTestSelection", new { filter = new { projectName = "Library.Tests" } });
            Assert.NotEmpty(call("RunTests"));
            call("WaitForEngineWorkCompleted", new { timeoutMilliseconds = EngineTimeoutSeconds * 1000 });

            var tests = (JArray)call("GetTestDetails")["tests"];

            Assert.Equal(new[] { "AddsANegativeNumber:Pass", "AddsTwoNumbers:Pass", "FailsOnPurpose:Fail" },
                tests.Select(t => ((string)t["fullName"]).Split('.').Last() + ":" + (string)t["lastRunResult"]).OrderBy(t => t));
        }

        [Fact(Skip = NeedsConsole)]
        public void GetTestsCoveringLineFindsTheTestsThatRanIt()
        {
            var page = call("GetTestsCoveringLine", new { absoluteFilePath = McpServerProcess.SamplePath("Library", "Calculator.cs"), lineNumber = 5 });

            Assert.Equal(3, (int)page["totalCount"]);
        }

        [Fact(Skip = NeedsConsole)]
        public void StopSessionEndsTheEngine()
        {
            var result = _session.Server.CallTool("StopSession", new { sessionId = _session.SessionId }, 60)["structuredContent"]["result"];

            Assert.True((bool)result["stopped"]);
            Assert.Equal(_session.EngineProcessId, (int)result["engineProcessId"]);
            Assert.False(Directory.Exists("/proc/" + _session.EngineProcessId));
            Assert.Equal(new JArray(), _session.Server.CallTool("GetActiveSessions")["structuredContent"]["result"]);
        }

        [Fact(Skip = NeedsConsole)]
        public void ShutdownServerStopsTheSessionsStillRunningAndExits()
        {
            var engineProcessId = (int)_session.StartSession()["engineProcessId"];

            var result = _session.Server.CallTool("ShutdownServer", null, 60)["structuredContent"]["result"];

            Assert.Equal(1, (int)result["stoppedSessions"]);
            Assert.Equal(engineProcessId, (int)result["engineProcessIds"].Single());
            Assert.False(Directory.Exists("/proc/" + engineProcessId));
            Assert.True(_session.Server.Process.WaitForExit(30000));
        }
    }
}

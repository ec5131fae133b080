/*
 * RunningMcpSession is an xUnit class fixture that starts one MCP server in test mode and one
 * engine session on a copy of the Sample solution, each created only when a test first reads
 * Server, Solution or Started. McpSessionTests share that fixture, and DeclarationOrderer runs
 * them in the order they are written, so they follow a single session through its steps: start,
 * listing, engine work, running tests, coverage, StopSession, and finally ShutdownServer. The
 * order matters. For example, GetTestsCoveringLine relies on RunTests having already run, and
 * ShutdownServer expects one stopped session because StopSession has already ended the first one.
 * The call helper adds the session id to every engine tool call and fails the test on any error
 * result.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace nCrunch.Tests.MCP
{
    /// <summary>
    /// One server run with an engine session on a copy of the sample solution, started when a test
    /// first needs it.
    /// </summary>
    public sealed class RunningMcpSession : IDisposable
    {
        private readonly Lazy<McpServerProcess> _server = new Lazy<McpServerProcess>(() => new McpServerProcess(testMode: true));
        private readonly Lazy<string> _solution;
        private readonly Lazy<JToken> _started;

        /// <summary>
        /// The lazies for the solution and the session are built here rather than in field
        /// initializers, because their factories use the instance members Server and Solution.
        /// </summary>
        public RunningMcpSession()
        {
            _solution = new Lazy<string>(() => Server.CopySample("Sample"));
            // Reading Started forces Solution, which forces Server, so the first access starts the
            // process, copies the sample and opens the session, in that order.
            _started = new Lazy<JToken>(() => StartSession(Solution));
        }

        internal McpServerProcess Server => _server.Value;
        public string Solution => _solution.Value;

        public JToken StartSession(string solution)
        {
            // The 180-second wait covers starting the engine and loading the solution. The cache
            // path override keeps the engine's cache inside the server's console directory.
            var result = Server.CallTool("StartSession", new
            {
                path = solution,
                configOverrides = new { NCrunchCacheStoragePath = Path.Combine(Server.Directory, "cache") }
            }, 180);
            // A successful result has no isError property. On failure, the message joins the
            // tool's own text with everything the server wrote to stderr.
            Assert.True(result["isError"] == null, result["content"][0]["text"] + Environment.NewLine + Server.Errors);
            return result["structuredContent"]["result"];
        }

        /// <summary>
        /// The first StartSession's result (its failure is kept for every later test).
        /// </summary>
        public JToken Started => _started.Value;

        /// <summary>
        /// Both ids come from the first StartSession result, so reading either one starts the
        /// session if it has not started yet.
        /// </summary>
        public string SessionId => (string)Started["sessionId"];
        public int EngineProcessId => (int)Started["engineProcessId"];

        public void Dispose()
        {
            // The server is disposed only if some test created it, so an unused fixture never
            // launches a process just to tear it down.
            if (_server.IsValueCreated)
                _server.Value.Dispose();
        }
    }

    [Collection("MCP")]
    [TestCaseOrderer("nCrunch.Tests.MCP.DeclarationOrderer", "nCrunch.Tests")]
    public class McpSessionTests : IClassFixture<RunningMcpSession>
    {
        /// <summary>
        /// This is the engine-side wait. Each call's read timeout is 60 seconds longer, so that the
        /// JSON-RPC reply can arrive after a full WaitForEngineWorkCompleted wait of 600000 ms.
        /// </summary>
        private const int EngineTimeoutSeconds = 600;
        private readonly RunningMcpSession _session;

        public McpSessionTests(RunningMcpSession session)
        {
            _session = session;
        }

        private JToken call(string tool, object arguments = null)
        {
            // When there are no arguments, the parameters are an empty object, so
            // call("GetBuildErrors") sends just {"sessionId": ...}.
            var parameters = JObject.FromObject(arguments ?? new object());
            parameters["sessionId"] = _session.SessionId;
            var result = _session.Server.CallTool(tool, parameters, EngineTimeoutSeconds + 60);
            // The null-conditionals give a null message instead of throwing when an error result
            // has no content.
            Assert.True(result["isError"] == null, (string)result["content"]?[0]?["text"]);
            return result["structuredContent"]["result"];
        }

        [Fact]
        public void StartSessionStartsTheConsoleInMcpCircularMode()
        {
            // This is the first test in declaration order, so reading Started here is what
            // normally starts the session.
            var result = _session.Started;

            Assert.True((bool)result["engineStarted"]);
            Assert.False(string.IsNullOrEmpty(_session.SessionId));
            // On Linux, /proc/<pid>/cmdline holds the process's arguments separated by NUL
            // characters.
            var commandLine = File.ReadAllText("/proc/" + _session.EngineProcessId + "/cmdline").Split('\0');
            Assert.Contains(commandLine, a => a.EndsWith("NCrunch.exe"));
            Assert.Contains("/McpCircularMode", commandLine);
            Assert.Contains("/McpIpcName", commandLine);
        }

        [Fact]
        public void GetActiveSessionsListsTheSession()
        {
            var sessions = _session.Server.CallTool("GetActiveSessions")["structuredContent"]["result"];

            Assert.Equal(_session.SessionId, (string)sessions.Single()["sessionId"]);
            Assert.Equal(_session.Solution, (string)sessions.Single()["solutionPath"]);
            Assert.Equal(_session.EngineProcessId, (int)sessions.Single()["engineProcessId"]);
        }

        [Fact]
        public void WaitForEngineWorkCompletedAndGetEngineStatusSummaryReportTheLoadedSample()
        {
            // Both tools are expected to return the same summary of the sample: 2 projects, 3
            // tests, 1 failing, 0 build failures.
            foreach (var summary in new[] { call("WaitForEngineWorkCompleted", new { timeoutMilliseconds = EngineTimeoutSeconds * 1000 }), call("GetEngineStatusSummary") })
            {
                Assert.Equal(2, (int)summary["loadedProjectCount"]);
                Assert.Equal(_session.Solution, (string)summary["solutionFilePath"]);
                Assert.Equal(new[] { 3, 1, 0 }, new[] { (int)summary["totalTestCount"], (int)summary["failingTestCount"], (int)summary["buildFailureCount"] });
            }
        }

        [Fact]
        public void GetBuildErrorsIsEmptyForTheSample()
        {
            Assert.Equal(new JArray(), call("GetBuildErrors"));
        }

        [Fact]
        public void RunTestsRunsTheSelectedTestsAndGetTestDetailsGivesTheirResults()
        {
            call("SetTestSelection", new { filter = new { projectName = "Library.Tests" } });
            Assert.NotEmpty(call("RunTests"));
            call("WaitForEngineWorkCompleted", new { timeoutMilliseconds = EngineTimeoutSeconds * 1000 });

            // For each test, the last dot-separated segment of fullMethodName (or of fullName,
            // when fullMethodName is absent) is paired with its result, then sorted ordinally.
            var tests = (JArray)call("GetTestDetails")["tests"];

            // The fixture is listed too, failed by its failing test.
            Assert.Equal(new[] { "AddsANegativeNumber:Pass", "AddsTwoNumbers:Pass", "CalculatorTests*:Fail", "FailsOnPurpose:Fail" },
                tests.Select(t => ((string)t["fullMethodName"] ?? (string)t["fullName"]).Split('.').Last() + ":" + (string)t["lastRunResult"]).OrderBy(t => t, StringComparer.Ordinal));
        }

        [Fact]
        public void GetTestsCoveringLineFindsTheTestsThatRanIt()
        {
            var page = call("GetTestsCoveringLine", new { absoluteFilePath = Path.Combine(Path.GetDirectoryName(_session.Solution), "Library", "Calculator.cs"), lineNumber = 5 });

            Assert.Equal(3, (int)page["totalCount"]);
        }

        [Fact]
        public void StopSessionEndsTheEngine()
        {
            // After this test, SessionId names a stopped session, so later tests must not use
            // call.
            var result = _session.Server.CallTool("StopSession", new { sessionId = _session.SessionId }, 60)["structuredContent"]["result"];

            Assert.True((bool)result["stopped"]);
            Assert.Equal(_session.EngineProcessId, (int)result["engineProcessId"]);
            // The engine has no /proc entry once it has ended.
            Assert.False(Directory.Exists("/proc/" + _session.EngineProcessId));
            Assert.Equal(new JArray(), _session.Server.CallTool("GetActiveSessions")["structuredContent"]["result"]);
        }

        [Fact]
        public void ShutdownServerStopsTheSessionsStillRunningAndExits()
        {
            // A separate copy named Second gives the second session its own solution files.
            // StartSession asserts that this session started.
            var engineProcessId = (int)_session.StartSession(_session.Server.CopySample("Second"))["engineProcessId"];

            var result = _session.Server.CallTool("ShutdownServer", null, 60)["structuredContent"]["result"];

            // Only this second session is still running, because the previous test stopped the
            // first one.
            Assert.Equal(1, (int)result["stoppedSessions"]);
            Assert.Equal(engineProcessId, (int)result["engineProcessIds"].Single());
            Assert.False(Directory.Exists("/proc/" + engineProcessId));
            Assert.True(_session.Server.Process.WaitForExit(30000));
            // Nothing the server started outlives it: engines, their task runners and build hosts.
            Assert.True(_session.Server.AllProcessesEnded());
        }
    }
}

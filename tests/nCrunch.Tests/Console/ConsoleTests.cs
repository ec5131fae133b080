using System;
using System.IO;
using System.Linq;
using System.Threading;
using nCrunch.Client.MCP;
using nCrunch.Common.IO;
using nCrunch.TaskRunner.Ipc.Fast;
using nCrunch.Tests.GridNode;
using Xunit;

namespace nCrunch.Tests.ConsoleTool
{
    /// <summary>
    /// One full run of the sample (one failing test of three) as a user runs it, and the same run under TeamCity;
    /// both are started when a test first needs them.
    /// </summary>
    public sealed class SampleRuns : IDisposable
    {
        private readonly Lazy<ConsoleResult> _run;
        private readonly Lazy<ConsoleResult> _teamCityRun;

        public SampleRuns()
        {
            _run = new Lazy<ConsoleResult>(() => Directory.Run(Directory.CopySample("Sample"), "Sample.sln /VS dotnet /R /O " + ResultsDirectory + " -NCrunchCacheStoragePath cache"));
            _teamCityRun = new Lazy<ConsoleResult>(() => Directory.Run(Directory.CopySample("TeamCity"), "Sample.sln /VS dotnet /R -NCrunchCacheStoragePath cache", "2024.1"));
        }

        internal ConsoleDirectory Directory { get; } = new ConsoleDirectory();
        internal string ResultsDirectory => Path.Combine(Directory.Path, "results");
        internal ConsoleResult Run => _run.Value;
        internal ConsoleResult TeamCityRun => _teamCityRun.Value;

        public void Dispose()
        {
            Directory.Dispose();
        }
    }

    public class ConsoleTests : IClassFixture<SampleRuns>
    {
        private readonly SampleRuns _runs;

        public ConsoleTests(SampleRuns runs)
        {
            _runs = runs;
        }

        [Theory]
        [InlineData("")]
        [InlineData("/?")]
        public void HelpPrintsTheUsageAndTheLicenceStatus(string arguments)
        {
            var result = _runs.Directory.Run(_runs.Directory.Path, arguments, seconds: 60);

            Assert.Equal(0, result.ExitCode);
            var usage = result.Output.IndexOf("Usage: NCrunch.exe target", StringComparison.Ordinal);
            Assert.True(usage >= 0, result.Output);
            // The licence check's message follows the help text.
            Assert.Contains("licen", result.Output.Substring(result.Output.IndexOf("MaxNumberOfProcessingThreads configuration settings", StringComparison.Ordinal)), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The command relaunches itself (runas, an ordinary start under Mono), which stores the details machine-wide;
        /// the next check refuses them: the key decoder stand-in accepts no key, and nothing listens on the server's port.
        /// </summary>
        [Theory]
        [InlineData("/License \"Joe Bloggs\" 1234-1234-1234-1234", "This license key cannot be checked")]
        [InlineData("/LicenseServer http://127.0.0.1:{0}", "Unable to connect to the specified license server")]
        public void LicenceDetailsAreStoredAndThenRefusedByTheCheck(string command, string refusal)
        {
            using (var directory = new ConsoleDirectory())
            {
                var stored = directory.Run(directory.Path, string.Format(command, GridNodeProcess.FreePort()), seconds: 120);
                var check = directory.Run(directory.Path, "/?", seconds: 120);

                Assert.Equal(0, stored.ExitCode);
                Assert.Equal(0, check.ExitCode);
                Assert.Contains(refusal, check.Output);
                Assert.Contains("Please run 'NCrunch.exe /License' to specify a license.", check.Output);
            }
        }

        [Fact]
        public void RunBuildsAndTestsTheSolutionAndWritesTheReports()
        {
            var result = _runs.Run;

            Assert.True(result.ExitCode == 2, result.Output);
            Assert.Contains("Failed tests: True", result.Output);
            Assert.Contains("Result: TestFailure", result.Output);
            foreach (var report in new[] { "AllResults.html", "OpenCover.xml", "RawCoverageResults.xml", "HtmlReportData/Report.js" })
                Assert.True(File.Exists(Path.Combine(_runs.ResultsDirectory, report)), report);
            // The instrumented Calculator.Add line was covered by all three tests.
            Assert.Contains("<line number=\"5\" coveringTests=\"3\" />", File.ReadAllText(Path.Combine(_runs.ResultsDirectory, "RawCoverageResults.xml")));
            var failure = Directory.GetFiles(Path.Combine(_runs.ResultsDirectory, "TestOutput")).Single(f => f.EndsWith("FailsOnPurpose.txt"));
            Assert.Contains("Assert.Equal() Failure", File.ReadAllText(failure));
        }

        [Fact]
        public void UnderTeamCityTheResultsAreServiceMessages()
        {
            var result = _runs.TeamCityRun;

            // The build is failed through buildProblem, not through the exit code.
            Assert.True(result.ExitCode == 0, result.Output);
            Assert.Contains("##teamcity[compilationFinished compiler='NCrunch build: Library.Tests'", result.Output);
            Assert.Contains("##teamcity[testFailed name='Library.Tests : Library.Tests.CalculatorTestsFailsOnPurpose'", result.Output);
            Assert.Contains("##teamcity[testFinished name='Library.Tests : Library.Tests.CalculatorTestsAddsTwoNumbers'", result.Output);
            Assert.Contains("##teamcity[buildProblem description='NCrunch result: TestFailure'", result.Output);
        }

        [Theory]
        [InlineData("Library.Tests/CalculatorTests.cs", "Assert.Equal(6,", "Assert.Equal(5,", 0, "Result: OK")]
        [InlineData("Library/Calculator.cs", "a + b", "a +", 1, "Result: BuildFailure")]
        public void ExitCodeFollowsTheResult(string file, string text, string replacement, int exitCode, string resultLine)
        {
            var sample = _runs.Directory.CopySample("Edited" + exitCode);
            var path = Path.Combine(sample, file);
            File.WriteAllText(path, File.ReadAllText(path).Replace(text, replacement));

            var result = _runs.Directory.Run(sample, "Sample.sln /VS dotnet /R -NCrunchCacheStoragePath cache");

            Assert.True(result.ExitCode == exitCode, result.Output);
            Assert.Contains(resultLine, result.Output);
        }

        [Fact]
        public void AnUnknownEngineModeEndsTheRunAsAGeneralFailure()
        {
            var result = _runs.Directory.Run(_runs.Directory.CopySample("UnknownMode"), "Sample.sln /VS dotnet /E NoSuchMode -NCrunchCacheStoragePath cache");

            Assert.True(result.ExitCode == 3, result.Output);
        }

        [Fact]
        public void WithoutTheCacheStoragePathTheRunStopsWithTheError()
        {
            var sample = _runs.Directory.CopySample("NoCache");

            var result = _runs.Directory.Run(sample, "Sample.sln /VS dotnet /R");

            Assert.Contains("ERROR: \n=======================\nThe NCrunchCacheStoragePath must be set when using the console tool.", result.Output.Replace("\r", ""));
            Assert.False(Directory.Exists(Path.Combine(sample, "Sample_NCrunchResults", "TestOutput")) && Directory.GetFiles(Path.Combine(sample, "Sample_NCrunchResults", "TestOutput")).Any(), result.Output);
        }

        /// <summary>
        /// As the MCP host uses it: the engine serves its control surface on the named IPC endpoint until shut down.
        /// </summary>
        [Fact]
        public void McpCircularModeServesTheEngineUntilShutDown()
        {
            var sample = _runs.Directory.CopySample("Mcp");
            var ipcName = "NCrunch.Tests.Console." + Guid.NewGuid().ToString("N");
            using (var engine = _runs.Directory.Start(sample, "Sample.sln /McpCircularMode /McpIpcName " + ipcName + " /VS dotnet /R -NCrunchCacheStoragePath cache"))
            using (var client = new FastIpcClient(McpIpcServer.CreateSerializationContract(), true, ipcName))
            {
                client.Connect(60000);
                var endpoint = client.CreateRemoteInstance<McpIpcEndpoint>(FilePath.FromAbsolutePath(typeof(McpIpcEndpoint).Assembly.Location), null);
                Assert.Equal(engine.Id, endpoint.GetEngineProcessId());
                var sessionId = endpoint.StartSession(FilePath.FromAbsolutePath(Path.Combine(sample, "Sample.sln")));
                endpoint.CallToolJson("WaitForEngineWorkCompleted", "{\"sessionId\":\"" + sessionId + "\",\"timeoutMilliseconds\":300000}");
                var summary = endpoint.CallToolJson("GetEngineStatusSummary", "{\"sessionId\":\"" + sessionId + "\"}");
                Assert.False(engine.HasExited);

                endpoint.Shutdown();

                Assert.Contains("\\\"failingTestCount\\\":1,", summary);
                Assert.Contains("\\\"totalTestCount\\\":3,", summary);
                Assert.True(engine.WaitForExit(60000));
                Assert.Equal(0, engine.ExitCode);
            }
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using nCrunch.Client;
using nCrunch.Tests.GridNode;
using Xunit;

namespace nCrunch.Tests.Rider
{
    /// <summary>
    /// The Rider plug-in's backend run by the Rider stand-in on the sample solution: the engine host it starts, the
    /// sample's tests run there, the tool windows it lends to Rider and the IDE-hosted MCP session.
    /// </summary>
    [Collection("Rider")]
    [TestCaseOrderer("nCrunch.Tests.MCP.DeclarationOrderer", "nCrunch.Tests")]
    public class RiderIntegrationTests
    {
        /// <summary>
        /// Supplied by xUnit as the collection fixture, so it is shared and started once.
        /// </summary>
        private readonly StartedRider _rider;

        public RiderIntegrationTests(StartedRider rider)
        {
            _rider = rider;
        }

        [Fact]
        public void TheEngineHostStartsAndReportsItselfReady()
        {
            // WaitFor searches all output gathered so far, so each wait passes whether the event
            // came before or after the call.
            _rider.WaitFor("event RiderEngineBootstrapCompletedEvent");
            _rider.WaitFor("event RiderSystemEnabledEvent");
            _rider.WaitFor("event EngineInitialisedEvent");

            // The projects-added event names the sample's two projects.
            Assert.Contains("Library,Library.Tests", _rider.WaitFor("event DteProjectsAddedWithBuildXmlEvent"));
            // The engine host is found among processes with this test's MONO_REGISTRY_PATH, by its
            // command line read from /proc.
            Assert.Contains(GridNodeProcess.FindProcesses("MONO_REGISTRY_PATH", _rider.RegistryDirectory),
                id => File.ReadAllText("/proc/" + id + "/cmdline").Contains("nCrunch.Rider.EngineHost.exe"));
        }

        [Fact]
        public void TheSampleTestsRunInTheEngineHostAndTheirResultsComeBack()
        {
            _rider.WaitFor("event EngineInitialisedEvent");
            // Waits up to five minutes for the engine's builds and runs before narrowing the
            // selection to the test project.
            _rider.CallTool("WaitForEngineWorkCompleted", new { timeoutMilliseconds = 300000 });
            _rider.CallTool("SetTestSelection", new { filter = new { projectName = "Library.Tests" } });

            var tests = (JArray)_rider.CallTool("GetTestDetails")["tests"];

            // A test row is keyed by the last dot-separated part of fullMethodName, or of fullName
            // when there is no method name, as for the fixture's own row.
            Assert.Equal(new[] { "AddsANegativeNumber:Pass", "AddsTwoNumbers:Pass", "CalculatorTests*:Fail", "FailsOnPurpose:Fail" },
                tests.Select(t => ((string)t["fullMethodName"] ?? (string)t["fullName"]).Split('.').Last() + ":" + (string)t["lastRunResult"]).OrderBy(t => t, StringComparer.Ordinal));
        }

        [Theory]
        [InlineData("NCrunch Tests")]
        [InlineData("NCrunch Metrics")]
        [InlineData("NCrunch Processing Queue")]
        public void AToolWindowRiderOpensGetsTheHostedWindowsHandle(string toolWindowName)
        {
            _rider.WaitFor("event RiderReadyToAcceptToolWindowRequests");
            _rider.Send("open " + toolWindowName);

            // The reply reads "toolwindow <name> <handle>"; the text after that prefix is parsed
            // as the handle, waited for up to 60 seconds.
            var handle = long.Parse(_rider.WaitFor("toolwindow " + toolWindowName + " ", 60).Substring(("toolwindow " + toolWindowName + " ").Length));

            Assert.NotEqual(0, handle);
        }

        [Fact]
        public void TheIdeHostedMcpSessionAnswersForRidersEngine()
        {
            _rider.WaitFor("event EngineInitialisedEvent");

            var tools = ((JArray)_rider.McpRequest("tools/list")["result"]["tools"]).Select(t => (string)t["name"]).ToArray();
            var summary = _rider.CallTool("GetEngineStatusSummary");

            // Inside the IDE there is one engine: no session tools, and no sessionId argument.
            Assert.DoesNotContain("StartSession", tools);
            Assert.Contains("GetTestDetails", tools);
            Assert.Equal(_rider.Solution, (string)summary["solutionFilePath"]);
            // The sample solution holds two projects, Library and Library.Tests.
            Assert.Equal(2, (int)summary["loadedProjectCount"]);
        }

        [Fact]
        public void ALineInsertedBelowLinesEndingOtherThanThePlatformsNewlineMovesOnlyTheLinesFromItsOwn()
        {
            var backend = Assembly.LoadFrom(Path.Combine(GridNodeProcess.BinDirectory, "nCrunch.RiderIntegration.dll"));
            // Takes the ending that is not the platform's own: "\r\n" where the newline is "\n",
            // otherwise "\n".
            var ending = Environment.NewLine == "\n" ? "\r\n" : "\n";
            // 3 * (1 + ending.Length) is where line "d" starts, after three one-letter lines, each
            // with its ending; the text given is "x" plus the same ending.
            var edit = (UpdatedEditorContent)Activator.CreateInstance(backend.GetType("nCrunch.RiderIntegration.Editor.RiderUpdatedEditorContent"),
                string.Join(ending, "a", "b", "c", "d"), 0, 3 * (1 + ending.Length), false, "x" + ending, "", null);

            var map = ((IDocumentTrackingManager)Activator.CreateInstance(backend.GetType("nCrunch.RiderIntegration.Editor.RiderDocumentTrackingManager"))).CreateDocumentLineMap(edit);

            // Lines a, b and c keep 0, 1 and 2, while d moves from 3 to 4, below the new line.
            Assert.Equal(new[] { 0, 1, 2, 4 }, Enumerable.Range(0, 4).Select(map.GetUpdatedLineForLine));
        }
    }
}

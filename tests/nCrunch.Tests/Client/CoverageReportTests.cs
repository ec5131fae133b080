/*
 * Checks the client's XML and HTML coverage reports against a small solution built in memory from
 * model objects, and checks a timing race in the delayed sliding action. Each test gets its own
 * temp directory and a reset service locator. registerSolution builds the snapshot, the model
 * component and the coverage database, feeds line coverage in through cover, and registers the
 * snapshot and data store for the report writers to find. The HTML test also registers the
 * settings, error, registry, persistence and hot-spot services. The sliding-action test swaps in a
 * timer factory whose Stop can be held open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using nCrunch.Client.Model;
using nCrunch.Client.Model.CodeCoverage;
using nCrunch.Client.Model.CodeCoverage.Indexes.Line;
using nCrunch.Client.Model.DelayedBuild;
using nCrunch.Client.Model.Persistence;
using nCrunch.Client.Reports;
using nCrunch.Client.Reports.HtmlReport;
using nCrunch.Client.Settings;
using nCrunch.Client.UI.HotSpots;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Compiler;
using nCrunch.Core;
using nCrunch.Core.Configuration;
using nCrunch.Core.GlobalErrorHandling;
using nCrunch.Core.Grid;
using nCrunch.Core.ProjectItems;
using nCrunch.Core.Settings;
using nCrunch.TestExecution;
using Xunit;

namespace nCrunch.Tests.Client
{
    public class CoverageReportTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so the GUID gives every test a directory of
        /// its own.
        /// </summary>
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "ClientReportTests_" + Guid.NewGuid().ToString("N"));

        public CoverageReportTests()
        {
            Directory.CreateDirectory(_directory);
            ServiceLocator.Reset();
        }

        public void Dispose()
        {
            ServiceLocator.Reset();
            Directory.Delete(_directory, true);
        }

        private static ModelTest createTest(ModelComponent component, string name, bool hasRun)
        {
            var testName = new TestName.Factory(component.UniqueName).CreateTestName("Ns.Fixture", name);
            var frameworkTest = new FrameworkTest { TestFrameworkName = "NUnit", TestName = testName, Categories = new string[0] };
            var test = new ModelTest(testName, component, TestDiscoveryData.CreateForChildTest(frameworkTest, null, null, null, null, new string[0], null, false, 1, null));
            // Only tests given execution output count as run; that output is a single passing
            // result on the local node.
            if (hasRun)
                test.ExecutionOutput = new TestExecutionOutput(new ExecutedTest { Result = ExecutedTest.ExecutionResult.Pass }, null, null, null, null, 1, GridNodeId.Local, null);
            return test;
        }

        private static void cover(CoverageDatabase database, ModelTest test, ModelCodeMember member, ComponentSourceLineMap lineMap, params int[] lineIndexes)
        {
            var codeMembers = new Dictionary<MemberId, ModelCodeMember> { { member.Id, member } };
            var versions = new Dictionary<MemberId, int> { { member.Id, 0 } };
            // Each line becomes a long with the zero-based line index in the upper 32 bits and 10
            // in the lower bits. << binds tighter than |, so index 3 gives 3<<32 | 10 =
            // 12884901898.
            var encodedLines = lineIndexes.Select(i => (long)i << 32 | 10).ToArray();
            // The decoder knows only this one member, at version 0, so every encoded index
            // resolves against Maths.cs.
            database.MergeNewLineCoverageDataIntoDatabaseReturningChangedCodeMembers(test, member.Component.UniqueName, new LineCoveragePointDecoder(test, lineMap, codeMembers, versions, null, encodedLines));
        }

        /// <summary>
        /// One project with one code file of five lines, built lines 2, 4 and 5; two run tests, a
        /// removed one and one not run cover some of them.
        /// </summary>
        private void registerSolution()
        {
            var projectFile = FilePath.FromAbsolutePath(Path.Combine(_directory, "Core", "Core.csproj"));
            var codeMember = new CodeMember(new MemberId("Maths.cs"), FilePath.FromAbsolutePath(Path.Combine(_directory, "Core", "Maths.cs")));
            var snapshotComponent = new SnapshotComponent { DteName = "Core", UniqueName = new ComponentUniqueName("Core"), ProjFilePath = projectFile };
            snapshotComponent.AddMember(codeMember);
            var snapshot = new Snapshot { SolutionFilePath = FilePath.FromAbsolutePath(Path.Combine(_directory, "All.sln")) };
            snapshot.SnapshotComponents.Add(snapshotComponent);

            var component = new ModelComponent { DteName = "Core", UniqueName = snapshotComponent.UniqueName, SnapshotComponent = snapshotComponent };
            var member = new ModelCodeMember(component, codeMember);
            component.CodeMembers = new[] { member };
            var dataStore = new ModelDataStore { CoverageDatabase = new CoverageDatabase() };
            dataStore.AddComponent(component);
            dataStore.CoverageDatabase.AddCodeMember(member, 5);
            dataStore.CoverageDatabase.MergeNewBuildSourceLineDataIntoDatabase(member, new ulong?[] { null, 7, null, 7, 8 }, new HashSet<ulong>());
            var lineMap = new ComponentSourceLineMap();
            lineMap.AddCodeFileToMap(member.Id, 5);

            var ranTest = createTest(component, "A", true);
            var otherRanTest = createTest(component, "B", true);
            var removedTest = createTest(component, "C", true);
            removedTest.IsRemoved = true;
            cover(dataStore.CoverageDatabase, ranTest, member, lineMap, 1, 2, 3);
            cover(dataStore.CoverageDatabase, otherRanTest, member, lineMap, 3);
            cover(dataStore.CoverageDatabase, createTest(component, "NotRun", false), member, lineMap, 3, 4);
            cover(dataStore.CoverageDatabase, removedTest, member, lineMap, 4);

            ServiceLocator.Instance.AddInstance<ISnapshot>(snapshot);
            ServiceLocator.Instance.AddInstance<IModelDataStore>(dataStore);
        }

        [Fact]
        public void CoverageReportListsBuiltLinesWithTheCountOfTestsThatRanOverThem()
        {
            registerSolution();
            var reportFile = FilePath.FromAbsolutePath(Path.Combine(_directory, "report.xml"));
            new NCrunchCoverageReport().WriteReport(reportFile, true);

            // Line 3 has no build marker, so its coverage is dropped; tests not run or removed are not counted.
            var project = XDocument.Load(reportFile.AbsolutePath).Root.Element("project");
            Assert.Equal("Core", (string)project.Attribute("name"));
            var sourceFile = project.Element("sourceFile");
            Assert.Equal("Maths.cs", (string)sourceFile.Attribute("name"));
            // Assert.Equal compares the sequences in order, so the line elements must come out in
            // this order with nothing else among them.
            Assert.Equal(new[] { "2:1", "4:2", "5:0" }, sourceFile.Elements("line").Select(l => l.Attribute("number").Value + ":" + l.Attribute("coveringTests").Value));
        }

        [Fact]
        public void HtmlReportFillsItsPageAndWritesTheFilesThePageLoads()
        {
            registerSolution();
            var settingsEngine = new SettingsEngine();
            var clientSettings = new ClientSettings();
            var coreSettings = new CoreSettings();
            // The containers are added to the engine and also registered on their own, so code can
            // ask the locator for either.
            settingsEngine.AddSettingsContainers(clientSettings, coreSettings);
            ServiceLocator.Instance.AddInstance(settingsEngine);
            ServiceLocator.Instance.AddInstance(clientSettings);
            ServiceLocator.Instance.AddInstance(coreSettings);
            ServiceLocator.Instance.AddInstance(new GlobalErrorManager());
            ServiceLocator.Instance.AddInstance<IGlobalWarningManager>(new GlobalWarningManager(new FilePath[0]));
            ServiceLocator.Instance.AddInstance<IRegistryWrapper>(new RegistryWrapper());
            ServiceLocator.Instance.AddInstance<IClientModelPersister>(new NoModelData());
            ServiceLocator.Instance.AddInstance(new HotSpotsLineExclusionListTracker());

            new NCrunchHtmlReport().WriteReport(DirectoryPath.FromAbsolutePath(Path.Combine(_directory, "Results")), true);

            var page = File.ReadAllText(Path.Combine(_directory, "Results", "AllResults.html"));
            // Fails if a # followed by four or more capital letters is left anywhere in the page.
            Assert.DoesNotMatch("#[A-Z]{4,}", page);
            Assert.Contains("Core.csproj", page);
            Assert.Contains("Maths.cs", page);
            // Collects every quoted src or href value that starts with HtmlReportData/, as paths
            // relative to Results.
            var loadedFiles = Regex.Matches(page, "(?:src|href)=[\"'](HtmlReportData/[^\"']+)").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            // Requiring one known file keeps Assert.All below from passing on an empty list.
            Assert.Contains("HtmlReportData/document.png", loadedFiles);
            Assert.All(loadedFiles, file => Assert.True(File.Exists(Path.Combine(_directory, "Results", file)), file));
        }

        private class NoModelData : IClientModelPersister
        {
            /// <summary>
            /// A null model and a save that does nothing, so the report runs with no persisted
            /// data.
            /// </summary>
            public PersistentModelData ModelData => null;
            public void SaveData(PersistentModelData modelData, int progressReporterBufferTime = 200) { }
        }

        [Fact]
        public void ASlidingActionRescheduledWhileAnOlderTimerFiresRunsOnceWithTheNewData()
        {
            var timers = new StoppableTimers();
            // The factory hands itself out as every timer and records each callback in the order
            // the timers are created; Callbacks[0] carries the value 1.
            ServiceLocator.Instance.AddInstance<ITimerFactory>(timers);
            var runs = new List<int>();
            var slidingAction = new TimeDelayedSlidingAction<int>(false);
            slidingAction.ScheduleAction(runs.Add, 1, TimeSpan.FromSeconds(1));

            // The reschedule stops the first timer while the first timer's callback is starting.
            var reschedule = new Thread(() => slidingAction.ScheduleAction(runs.Add, 2, TimeSpan.FromSeconds(1)));
            reschedule.Start();
            // Blocks until the rescheduling thread is inside Stop, which holds that thread there
            // until StopReleased is set.
            timers.StopReached.Wait();
            var firstTimer = new Thread(() => timers.Callbacks[0]());
            firstTimer.Start();
            // The sleep gives the old callback time to start while the reschedule is still held;
            // it doesn't prove that the callback has reached any given point.
            Thread.Sleep(200);
            timers.StopReleased.Set();
            reschedule.Join();
            firstTimer.Join();
            // Callbacks[1] exists only if the reschedule asked the factory for a second timer;
            // calling it stands for that timer elapsing.
            timers.Callbacks[1]();

            // The stale value 1 must never run and 2 must run exactly once, whatever the old
            // callback did while the reschedule was held.
            Assert.Equal(new[] { 2 }, runs);
        }

        private class StoppableTimers : ITimerFactory, ITimer
        {
            public readonly List<Action> Callbacks = new List<Action>();
            public readonly ManualResetEventSlim StopReached = new ManualResetEventSlim();
            public readonly ManualResetEventSlim StopReleased = new ManualResetEventSlim();
            /// <summary>
            /// The interval and the start and stop flags are ignored, and every timer is this same
            /// object, so the test fires callbacks by hand.
            /// </summary>
            public ITimer CreateTimer(TimeSpan interval, Action action, bool autoStart = true, bool autoStop = false, bool isTrackedAction = false) { Callbacks.Add(action); return this; }
            public void InvokeTimedAction(TimeSpan timeToWait, Action action, bool isTrackedAction = false) { }
            public int ActiveTrackedTimers => 0;
            public void DumpTrackedTimers() { }
            public void Start() { }
            /// <summary>
            /// Signals that Stop was reached, then blocks the caller until the test releases it;
            /// neither event is ever reset, so any later Stop passes straight through.
            /// </summary>
            public void Stop() { StopReached.Set(); StopReleased.Wait(); }
            public Action Action { get; set; }
        }
    }
}

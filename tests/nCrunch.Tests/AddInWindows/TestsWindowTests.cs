/*
 * Drives the Tests window's toolbar on the shared host and checks the rows that result. Toolbar
 * buttons are pressed by calling ToolStripItem's non-public OnMouseUp on the UI thread. Drop-down
 * entries are posted with BeginInvoke so that a modal dialog does not block. Rows are re-read
 * through the host's TestRows on every check, and each test puts the filter, pin or grouping it
 * changes back the way it was, because later tests share the window.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using nCrunch.Client.Synchronisation;
using nCrunch.Client.UI;
using nCrunch.Client.UI.TestTree.TreeRows;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.VSAddIn.UI.MenuOptions.MainMenu;
using nCrunch.VSAddIn.UI.TestTree;
using NCrunch.VsHost;
using Xunit;

namespace nCrunch.Tests.AddInWindows
{
    /// <summary>
    /// The Tests window opened from the stand-in host's main menu after the engine's run on the sample, driven
    /// through its toolbar.
    /// </summary>
    [Collection("VsHost")]
    public class TestsWindowTests
    {
        private readonly StartedVsHost _host;

        public TestsWindowTests(StartedVsHost host)
        {
            _host = host;
        }

        /// <summary>
        /// Looked up on every use rather than stored, so each call gets the window the frame
        /// currently holds.
        /// </summary>
        private static TestsWindow Window => StandInWindowFrame.Find<TestsWindow>();

        /// <summary>
        /// The toolbar's buttons act on the mouse button's release.
        /// </summary>
        private void clickToolbar(string toolTip) => _host.OnUI(() => typeof(ToolStripItem).GetMethod("OnMouseUp", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(Window.Controls.Find("TreeViewToolMenu", true).OfType<ToolStrip>().Single().Items.Cast<ToolStripItem>().Single(item => item.ToolTipText == toolTip),
                new object[] { new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0) }));

        /// <summary>
        /// Clicks the entry of the toolbar's drop-down (a split or drop-down button) with the text; a dialog it opens
        /// modally stays open until closed.
        /// </summary>
        private void clickDropDownItem(string text) => _host.Host.MainWindow.BeginInvoke((Action) (() =>
            Window.Controls.Find("TreeViewToolMenu", true).OfType<ToolStrip>().Single().Items.OfType<ToolStripDropDownItem>()
                .SelectMany(item => item.DropDownItems.Cast<ToolStripItem>()).Single(item => item.Text == text).PerformClick()));

        /// <summary>
        /// Looked up afresh on each call, because a regroup or refilter can leave a row held from
        /// earlier out of date.
        /// </summary>
        private TestRow failingTest() => _host.TestRows().Single(row => row.Name.EndsWith("FailsOnPurpose"));

        [Fact]
        public void ShowsTheFailingTestAndTheToolbarShowsPassingTestsWithTheirStatus()
        {
            // With default filtering only the failing test is listed.
            Assert.Equal(new[] { "FailsOnPurpose" }, _host.TestRows().Select(row => row.Name));

            clickToolbar("Show passing tests");
            // Showing passing tests lists all three of the sample's tests.
            _host.WaitFor(() => _host.TestRows().Length == 3);
            _host.Screenshot(Window.FindForm(), "tests-window");
            var statuses = _host.TestRows().ToDictionary(row => row.Name, row => row.Test.Status);
            Assert.Equal(ModelTestStatus.Pass, statuses["AddsTwoNumbers"]);
            Assert.Equal(ModelTestStatus.Pass, statuses["AddsANegativeNumber"]);
            Assert.Equal(ModelTestStatus.Fail, statuses["FailsOnPurpose"]);

            // The same button hides the passing tests again, which restores the one-row view later
            // tests expect.
            clickToolbar("Show passing tests");
            _host.WaitFor(() => _host.TestRows().Length == 1);
        }

        [Fact]
        public void PinsTheSelectedTestAndRunsAllAndPinnedTests()
        {
            // Pin acts on the selection, so the failing row is selected first.
            _host.OnUI(() => Window.TestTree.SetSelection(new TreeGridRow[] { failingTest() }));
            clickToolbar("Pin test(s)");
            _host.WaitFor(() => failingTest().IsPinned);

            _host.WaitForEngineWork(() => clickToolbar("Run all tests"));
            // Running all tests leaves the sample's failing test failing, pinned or not.
            Assert.Equal(ModelTestStatus.Fail, failingTest().Test.Status);
            _host.WaitForEngineWork(() => _host.Click<RunPinnedTestsMenuOption>());

            // The selection is cleared and then set to the same row, and the pin button is pressed
            // again to unpin it.
            _host.OnUI(() => Window.TestTree.SetSelection(new TreeGridRow[0]));
            _host.OnUI(() => Window.TestTree.SetSelection(new TreeGridRow[] { failingTest() }));
            clickToolbar("Pin test(s)");
            _host.WaitFor(() => !failingTest().IsPinned);
        }

        /// <summary>
        /// Each case gives a grouping entry and the type names of the failing row's parents that it
        /// should produce; for example, "Test" gives no parents at all.
        /// </summary>
        [Theory]
        [InlineData("Test", new string[0])]
        [InlineData("Project, Fixture, Test", new[] { "ProjectRow", "FixtureRow" })]
        [InlineData("Namespaces, Fixture, Test", new[] { "NamespaceRow", "NamespaceRow", "FixtureRow" })]
        public void TreeStructureRegroupsTheRows(string structure, string[] parentRows)
        {
            string[] parentage() => failingTest().GetParentage().Select(row => row.GetType().Name).ToArray();
            // The default grouping puts a project, a namespace and a fixture row above the test.
            Assert.Equal(new[] { "ProjectRow", "NamespaceRow", "FixtureRow" }, parentage());

            try
            {
                clickDropDownItem(structure);
                _host.WaitFor(() => parentage().SequenceEqual(parentRows));
                // The screenshot is named after the entry's first word in lower case, so "Project,
                // Fixture, Test" gives "tests-window-project".
                _host.Screenshot(Window.FindForm(), "tests-window-" + structure.Split(',')[0].ToLower());
            }
            finally
            {
                // The default grouping is restored even if the wait fails, and the test waits
                // until the row has three parents again.
                clickDropDownItem("Project, Namespace, Fixture, Test");
                _host.WaitFor(() => parentage().Length == 3);
            }
        }

        [Fact]
        public void ExportsTheResultsToTheXmlFileChosenInTheSaveDialog()
        {
            // The report is expected beside the solution, under the name the save dialog offers
            // when it is accepted unchanged.
            var report = Path.Combine(_host.OnUI(() => ServiceLocator.Get<ISolution>().SolutionFilePath.Directory.AbsolutePath), "NCrunchResults.xml");
            clickDropDownItem("Export to XML file");
            var dialog = _host.OpenForm("DialogForm");
            _host.Screenshot(dialog, "export-dialog");
            _host.OnUI(() => dialog.AcceptButton.PerformClick());

            // The test waits for the closing solution tag and not just for the file to exist, so
            // that a file still being written is not parsed.
            _host.WaitFor(() => File.Exists(report) && File.ReadAllText(report).Contains("</solution>"));
            // The test is matched by the end of its name attribute, and its result attribute is
            // returned.
            string result(string test) => XDocument.Load(report).Descendants("test").Single(row => row.Attribute("name").Value.EndsWith(test)).Attribute("result").Value;
            Assert.Equal("Failed", result("FailsOnPurpose"));
            Assert.Equal("Passed", result("AddsTwoNumbers"));
        }
    }
}

using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using nCrunch.Client.UI;
using nCrunch.Client.UI.TestTree.TreeRows;
using nCrunch.Client.UI.TreeGridControl;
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

        private static TestsWindow Window => StandInWindowFrame.Find<TestsWindow>();

        /// <summary>
        /// The toolbar's buttons act on the mouse button's release.
        /// </summary>
        private void clickToolbar(string toolTip) => _host.OnUI(() => typeof(ToolStripItem).GetMethod("OnMouseUp", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(Window.Controls.Find("TreeViewToolMenu", true).OfType<ToolStrip>().Single().Items.Cast<ToolStripItem>().Single(item => item.ToolTipText == toolTip),
                new object[] { new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0) }));

        private TestRow failingTest() => _host.TestRows().Single(row => row.Name == "FailsOnPurpose");

        [Fact]
        public void ShowsTheFailingTestAndTheToolbarShowsPassingTestsWithTheirStatus()
        {
            Assert.Equal(new[] { "FailsOnPurpose" }, _host.TestRows().Select(row => row.Name));

            clickToolbar("Show passing tests");
            _host.WaitFor(() => _host.TestRows().Length == 3);
            _host.Screenshot(Window.FindForm(), "tests-window");
            var statuses = _host.TestRows().ToDictionary(row => row.Name, row => row.Test.Status);
            Assert.Equal(ModelTestStatus.Pass, statuses["AddsTwoNumbers"]);
            Assert.Equal(ModelTestStatus.Pass, statuses["AddsANegativeNumber"]);
            Assert.Equal(ModelTestStatus.Fail, statuses["FailsOnPurpose"]);

            clickToolbar("Show passing tests");
            _host.WaitFor(() => _host.TestRows().Length == 1);
        }

        [Fact]
        public void PinsTheSelectedTestAndRunsAllAndPinnedTests()
        {
            _host.OnUI(() => Window.TestTree.SetSelection(new TreeGridRow[] { failingTest() }));
            clickToolbar("Pin test(s)");
            _host.WaitFor(() => failingTest().IsPinned);

            _host.WaitForEngineWork(() => clickToolbar("Run all tests"));
            Assert.Equal(ModelTestStatus.Fail, failingTest().Test.Status);
            _host.WaitForEngineWork(() => _host.Click<RunPinnedTestsMenuOption>());

            _host.OnUI(() => Window.TestTree.SetSelection(new TreeGridRow[0]));
            _host.OnUI(() => Window.TestTree.SetSelection(new TreeGridRow[] { failingTest() }));
            clickToolbar("Pin test(s)");
            _host.WaitFor(() => !failingTest().IsPinned);
        }
    }
}

/*
 * Checks that the status icon window shows the engine state after a run of the sample's tests. The
 * test captures the latest EngineStateSummary from the event router and builds the window from it
 * on the UI thread. It then compares the window's labels with that same summary.
 */
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Client.UI.EngineState;
using nCrunch.Common.EventPiping;
using nCrunch.VSAddIn.UI.MenuOptions.MainMenu;
using nCrunch.VSAddIn.UI.StatusIcon;
using Xunit;

namespace nCrunch.Tests.AddInWindows
{
    /// <summary>
    /// The status icon window, opened as the (WPF) status icon opens it on hover: it shows the engine's state for the
    /// sample, its failing tests noted in bold.
    /// </summary>
    [Collection("VsHost")]
    public class StatusIconWindowTests
    {
        private readonly StartedVsHost _host;

        public StatusIconWindowTests(StartedVsHost host)
        {
            _host = host;
        }

        [Fact]
        public void ShowsTheEnginesStateWithTheFailingTest()
        {
            // Each EngineStateUpdatedEvent replaces this with the newest summary; WaitFor reads it
            // on the UI thread.
            EngineStateSummary state = null;
            EventRouter.SubscribeTo<EngineStateUpdatedEvent>(e => state = e.StateSummary);
            _host.WaitForEngineWork(() => _host.Click<RunTestsRightNowMenuOption>());
            // A summary can still be from before or during the run, so the wait holds out for one
            // with a failure and an empty queue; the "0" queue assertion depends on this.
            _host.WaitFor(() => state != null && state.TestCounts.CountOfAllFailingTests > 0 && state.TaskCounts.TestsInQueue == 0);

            var window = _host.OnUI(() =>
            {
                var statusIconWindow = new StatusIconWindow();
                statusIconWindow.BindToColors();
                statusIconWindow.ApplyEngineState(state);
                statusIconWindow.ShowWindow();
                return statusIconWindow;
            });
            _host.Screenshot(window, "status-icon-window");
            _host.OnUI(() =>
            {
                Assert.Equal(state.GetTestResultsFailureNote(), StartedVsHost.Find<Label>(window, "TestResultsNote1").Text);
                Assert.True(StartedVsHost.Find<Label>(window, "TestResultsNote1").Font.Bold);
                Assert.Equal("0", StartedVsHost.Find<Label>(window, "TestsInQueueLabel").Text);
                // The test built this window itself rather than the host, so it hides and disposes
                // it here.
                window.HideWindow();
                window.Dispose();
            });
        }
    }
}

using System;
using System.Linq;
using System.Threading;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Common.EventPiping;
using nCrunch.Client.UI;
using nCrunch.VSAddIn.UI.MenuOptions.MainMenu;
using Xunit;

namespace nCrunch.Tests.AddInWindows
{
    /// <summary>
    /// The add-in's main menu commands, invoked through the package's menu command service as Visual Studio invokes
    /// them, on the sample solution open in the stand-in host.
    /// </summary>
    [Collection("VsHost")]
    public class MainMenuCommandTests
    {
        private readonly StartedVsHost _host;

        public MainMenuCommandTests(StartedVsHost host)
        {
            _host = host;
        }

        private ModelTestStatus failingTestStatus() => _host.TestRows().Single(row => row.Name == "FailsOnPurpose").Test.Status;

        [Fact]
        public void DisableStopsTheEngineAndEnableStartsItAgainOnTheSolution()
        {
            _host.Click<DisableMenuOption>();
            _host.WaitFor(() => !_host.Host.Dte.IsSystemEnabled && _host.Command<EnableMenuOption>().Visible && !_host.Command<DisableMenuOption>().Visible);

            _host.Click<EnableMenuOption>();
            _host.WaitFor(() => _host.Host.Dte.IsSystemEnabled && _host.Command<DisableMenuOption>().Visible, 120);
            _host.WaitFor(() => _host.TestRows().Any(row => row.Name == "FailsOnPurpose" && row.Test.Status == ModelTestStatus.Fail), 180);
        }

        [Fact]
        public void RunTestsNowRunsThemAgain()
        {
            _host.WaitForEngineWork(() => _host.Click<RunTestsRightNowMenuOption>());
            Assert.Equal(ModelTestStatus.Fail, failingTestStatus());
        }

        /// <summary>
        /// Churn mode leaves out tests whose fixture has a failing result: on the sample (one failing test in the only
        /// fixture) it starts and ends itself at once, and the menu offers it again.
        /// </summary>
        [Fact]
        public void ChurnModeStartsAndEndsItselfWithNothingToChurn()
        {
            var ended = new ManualResetEvent(false);
            EventRouter.SubscribeTo<ChurnModeDeactivatedEvent>(e => ended.Set());
            Assert.True(_host.Command<ActivateChurnModeMenuOption>().Enabled);

            _host.Click<ActivateChurnModeMenuOption>();
            Assert.True(ended.WaitOne(TimeSpan.FromSeconds(60)));
            _host.WaitFor(() => _host.Command<ActivateChurnModeMenuOption>().Visible && !_host.Command<DeactivateChurnModeMenuOption>().Visible);
        }

        /// <summary>
        /// Stop is offered while tests wait to be processed and is withdrawn once none wait (stopped, or started).
        /// </summary>
        [Fact]
        public void StopIsOfferedOnlyWhileTestsWait()
        {
            // Stop is offered only while tests wait in the queue, which on the sample is too short to poll for: it is
            // clicked as soon as it's offered.
            var stop = _host.Command<StopMenuOption>();
            var clicked = new ManualResetEvent(false);
            EventHandler clickWhenOffered = (sender, e) =>
            {
                if (stop.Enabled && !clicked.WaitOne(0))
                {
                    clicked.Set();
                    stop.Invoke();
                }
            };
            _host.WaitFor(() => !stop.Enabled);
            stop.CommandChanged += clickWhenOffered;
            try
            {
                _host.Click<RunTestsRightNowMenuOption>();
                Assert.True(clicked.WaitOne(TimeSpan.FromSeconds(60)));
                _host.WaitFor(() => !stop.Enabled, 30);
            }
            finally
            {
                stop.CommandChanged -= clickWhenOffered;
            }
        }
    }
}

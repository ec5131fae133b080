using System;
using System.Linq;
using nCrunch.VSAddIn.UI;
using nCrunch.VSAddIn.UI.GridManagement;
using nCrunch.VSAddIn.UI.HotSpots;
using nCrunch.VSAddIn.UI.MenuOptions.MainMenu;
using nCrunch.VSAddIn.UI.MetricsTree;
using nCrunch.VSAddIn.UI.ProcessingQueue;
using nCrunch.VSAddIn.UI.RuntimeDataInspection;
using nCrunch.VSAddIn.UI.StatusIndicator;
using nCrunch.VSAddIn.UI.TreeGridControl;
using NCrunch.VsHost;
using Xunit;

namespace nCrunch.Tests.AddInWindows
{
    /// <summary>
    /// The tool windows the main menu opens, each in a frame of the stand-in host, showing the engine's data for the
    /// sample solution where the window has a tree of it.
    /// </summary>
    [Collection("VsHost")]
    public class ToolWindowTests
    {
        private readonly StartedVsHost _host;

        public ToolWindowTests(StartedVsHost host)
        {
            _host = host;
        }

        /// <summary>
        /// The third value names the tree to wait on for the sample's rows. It is null for windows
        /// without one.
        /// </summary>
        public static TheoryData<Type, Type, string> Windows => new TheoryData<Type, Type, string>
        {
            { typeof(MetricsWindowMenuOption), typeof(MetricsTreeWindow), "Tree" },
            { typeof(HotSpotsWindowMenuOption), typeof(HotSpotsWindow), "SolutionGrid" },
            { typeof(ProcessingQueueWindowMenuOption), typeof(ProcessingQueueWindow), "Tree" },
            { typeof(StatusIndicatorWindowMenuOption), typeof(StatusIndicatorWindow), null },
            { typeof(GridManagementWindowMenuOption), typeof(DistributedProcessingWindow), null },
            { typeof(RdiStorageInspectorWindowMenuOption), typeof(RdiStorageInspectorWindow), null }
        };

        [Theory]
        [MemberData(nameof(Windows))]
        public void MainMenuOpensTheWindowWithTheSolutionsData(Type menuOption, Type windowType, string treeWithSolutionData)
        {
            // Click is generic and the menu option arrives as a Type, so it is called through
            // reflection.
            typeof(StartedVsHost).GetMethod(nameof(StartedVsHost.Click)).MakeGenericMethod(menuOption).Invoke(_host, null);
            DockableWindow window = null;
            // window is assigned inside the condition, so the wait also covers the window not
            // existing yet.
            _host.WaitFor(() => (window = (DockableWindow) typeof(StandInWindowFrame).GetMethod(nameof(StandInWindowFrame.Find)).MakeGenericMethod(windowType).Invoke(null, null)) != null
                                && window.IsOpenAccordingToDte && window.FindForm().Visible);
            // Each screenshot is named after the window type.
            _host.Screenshot(window.FindForm(), windowType.Name);
            if (treeWithSolutionData != null)
                _host.WaitFor(() => StartedVsHost.Find<TreeGrid>(window, treeWithSolutionData).Rows?.ExpandedRows.Any() == true);
            // Hot Spots' exclude button follows the selected row (nothing is excluded in the sample).
            if (window is HotSpotsWindow)
                _host.OnUI(() => Assert.False(nCrunch.Common.ServiceLocator.Get<nCrunch.VSAddIn.UI.MenuOptions.HotSpotsWindow.ExcludeItemMenuOption>().IsChecked));
        }
    }
}

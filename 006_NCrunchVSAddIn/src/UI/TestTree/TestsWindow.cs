/*
 * Runs the tests tool window: an upper test grid with a notification label and a five-part results
 * graph, and a lower tab control that shows trace output, execution steps, hot spots or a log
 * summary for the focused test. Data arrives through EventRouter subscriptions handled on the UI
 * thread. Tree updates rebind the upper grid, while the lower tabs ask for per-test data by
 * publishing request events and accept the matching reply only if checkDataIsRelevant still holds
 * when it lands. Paired last-run/test-name fields remember what each lower tab shows, so repeated
 * tree updates don't re-request unchanged data. Layouts, sort orders, menu choices and splitter
 * position are restored in ApplySettings and saved through SetUserSetting on every user change,
 * and applyLayout places every control by hand from resize, layout, visibility and scaling events.
 */
using nCrunch.Client;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Model.Notifier;
using nCrunch.Client.Model.PerformanceTracking;
using nCrunch.Client.ProgressReporting;
using nCrunch.Client.Settings;
using nCrunch.Client.UI;
using nCrunch.Client.UI.ContextualCommands;
using nCrunch.Client.UI.ContextualCommands.Commands;
using nCrunch.Client.UI.EngineState;
using nCrunch.Client.UI.HotSpots.Events;
using nCrunch.Client.UI.RuntimeDataInspection.LogSummary;
using nCrunch.Client.UI.TestTree;
using nCrunch.Client.UI.TestTree.TreeRows;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Settings;
using nCrunch.Core;
using nCrunch.Core.Settings;
using nCrunch.Core.Threading;
using nCrunch.VSAddIn.UI.GridManagement;
using nCrunch.VSAddIn.UI.HotSpots;
using nCrunch.VSAddIn.UI.MenuOptions.TestsWindow;
using nCrunch.VSAddIn.UI.TextDisplayControl;
using nCrunch.VSAddIn.UI.TreeGridControl;
using nCrunch.VSAddIn.UI.TreeGridControl.Columns;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using SortOrder = System.Windows.Forms.SortOrder;

namespace nCrunch.VSAddIn.UI.TestTree
{
	/// <summary>
	/// The NCrunch Tests Tool Window
	/// </summary>
	public partial class TestsWindow : TestsWindowBase, IToolWindowWithMenuOptions, IHotSpotsExportingWindow
	{
		/// <summary>
		/// Static handle on the primary tree image list for code outside this class; each new
		/// window overwrites it in the constructor with its own list.
		/// </summary>
		public static ImageList GlobalTreeImageList;

		private readonly TestsToolWindowMenuOptions _menuOptions;
		/// <summary>
		/// Default sort for the test grid: the TestTreeRow "Name" property, looked up by
		/// reflection, in ascending order; assigned in the constructor before any saved sort order
		/// is applied.
		/// </summary>
		private readonly DataSortDirective[] _defaultSortOrder = new[] { new DataSortDirective(typeof(TestTreeRow).GetProperty("Name"), SortOrder.Ascending) };
		/// <summary>
		/// Active UI filters in the order they were added; every add or remove republishes the
		/// whole array as a TestTreeFiltersChangedEvent.
		/// </summary>
		private readonly IList<TestTreeUIFilter> _dataFilters = new List<TestTreeUIFilter>();
		/// <summary>
		/// True only while testTreeUpdated rebinds the test grid, so that updateLowerPane returns
		/// at once if it is reached during the bind; the lower pane is then refreshed once, after
		/// binding.
		/// </summary>
		private bool _insideUpdate;
		/// <summary>
		/// Trace output currently shown in the Trace Output tab, kept so that updateTraceOutput can
		/// skip identical output; null when nothing is shown.
		/// </summary>
		private VisualTraceOutput _currentTraceOutput;
		/// <summary>
		/// Test that should be focused once a row for it exists; set by FocusOnTest or by
		/// testSelected when no row is found yet, and cleared by the first tree update that finds
		/// the row.
		/// </summary>
		private TestName _testToFocusOn;
		/// <summary>
		/// Rows of the test grid, null until the first TestTreeUpdatedEvent; incremental change
		/// sets are applied to this same collection.
		/// </summary>
		private TreeGridRowCollection _rows;
		/// <summary>
		/// Together with _currentPerfTestName, identifies the execution-step data bound now; reset
		/// to DateTime.MinValue to force the next reply to rebind.
		/// </summary>
		private DateTime _currentPerfDataStartTime;
		private TestName _currentPerfTestName;
		/// <summary>
		/// Together with _currentHotSpotsTestName, identifies the hot-spot data bound now; reset to
		/// DateTime.MinValue to force a refresh.
		/// </summary>
		private DateTime _currentHotSpotsDataLastRunTime;
		private TestName _currentHotSpotsTestName;
		/// <summary>
		/// Brushes for execution-step rows, rebuilt by bindToColors; getExecutionStepRowTextColor
		/// picks one by significance.
		/// </summary>
		private TreeGridTextFormat _significantExecutionStepFormat;
		private TreeGridTextFormat _insignificantExecutionStepFormat;
		/// <summary>
		/// Sections in fixed order: currently failing, recently failing, not run, currently
		/// passing, recently passing; engineStateUpdatedEvent and ClearData write them by index.
		/// </summary>
		private readonly PieSection[] _testResultsSections;
		private readonly HotSpotsTestWindowMenuOptions _hotSpotsMenuOptions;
		private Brush _excludedTextBrush;
		/// <summary>
		/// Hot-spot rows bound now, kept so markHotSpotsOutOfDate can flag and rebind them while
		/// fresh data is requested.
		/// </summary>
		private TreeGridRowCollection _hotSpotsRows;
		private IUIScaling _scaling;
		/// <summary>
		/// Size at the last handled Resize event; a resize that leaves the size unchanged skips
		/// applyLayout.
		/// </summary>
		private Size _lastResizeSize;

		public TestsWindow()
		{
			// The designer code must run first, because every statement below uses the controls it
			// creates.
			InitializeComponent();
			LogSummaryTab.Visible = false;
			// Scaling service used by each layout block to make size changes with host size
			// translation suppressed.
			_scaling = ServiceLocator.Get<IUIScaling>();

			TestTree.DataSortOrder = _defaultSortOrder;
			ExecutionStepsTree.DataSortOrder = PerformanceTreeSynchroniser.DefaultDataSortOrder;

			TreeViewToolMenu.ScaleToolStripToCorrectDpi(this);
			ExecutionStepsToolBar.ScaleToolStripToCorrectDpi(this);
            hotSpotsToolStrip.ScaleToolStripToCorrectDpi(this);
			_menuOptions = new TestsToolWindowMenuOptions(TreeViewToolMenu, this, ToolMenuImageList, ToolMenuImageListDark);
			_hotSpotsMenuOptions = new HotSpotsTestWindowMenuOptions(hotSpotsToolStrip, this, menuImageList, menuImageListDark);
			// All five sections start at zero; the order here must match the indices used in
			// engineStateUpdatedEvent and ClearData.
			_testResultsSections = new[] { new PieSection(0, LightweightColor.Colors.Red), new PieSection(0, LightweightColor.Colors.FadedRed), new PieSection(0, LightweightColor.Colors.White), new PieSection(0, LightweightColor.Colors.Green), new PieSection(0, LightweightColor.Colors.FadedGreen) };
			Graph.SetSections(_testResultsSections);

			GlobalTreeImageList = TreeImageList;

			// The registration is what ServiceLocator.Get<TestsWindow> in FocusOnTest looks up.
			ServiceLocator.Instance.AddInstance(this);

			// Each time the window turns visible the layout is applied at once and again 200 ms
			// later; the delayed pass also resizes the split container to one pixel under the
			// window width, fills it to its parent and stops its own timer.
			VisibleChanged += delegate
				{
					if (!Visible)
						return;

					doWithExceptionHandling(applyLayout);

					var forceResizeTimer = new Timer { Interval = 200 };
					forceResizeTimer.Tick += delegate
						{
							doWithExceptionHandling(applyLayout);
							TestResultsSplitContainer.Width = Width - 1;
							TestResultsSplitContainer.FillToParent();
							forceResizeTimer.Stop();
						};
					forceResizeTimer.Start();
				};

			// Starts the repeating size check; see forceResize.
			forceResize();

			EventRouter.SubscribeTo<EngineStateNotificationEvent>(stateNotification, EventSubscriptionThread.UIThread);
			EventRouter.SubscribeTo<UIColorsChangedEvent>(e => bindToColors(), EventSubscriptionThread.UIThread);
			EventRouter.SubscribeTo<TestSelectedEvent>(e => testSelected(e.TestName), EventSubscriptionThread.UIThread);
			EventRouter.SubscribeTo<TestPerfDataProvidedEvent>(testPerfDataProvided, EventSubscriptionThread.UIThread);
			EventRouter.SubscribeTo<HotSpotsDataProvidedEvent>(hotSpotsDataProvided, EventSubscriptionThread.UIThread);
			EventRouter.SubscribeTo<LogSummaryProvidedEvent>(logSummaryProvided, EventSubscriptionThread.UIThread);
			EventRouter.SubscribeTo<EngineEnabledEvent>(e => applyLayout(), EventSubscriptionThread.UIThread);
			// State updates are subscribed with bufferTime 200, unlike the other subscriptions.
			EventRouter.SubscribeTo<EngineStateUpdatedEvent>(engineStateUpdatedEvent, EventSubscriptionThread.UIThread, null, bufferTime: 200);
			// These two subscriptions are filtered by setting Id, so the lower pane refreshes only
			// when one of the two hot-spot display settings changes.
			EventRouter.SubscribeTo<SettingValueChangedEvent>(e => updateLowerPane(true),
				EventSubscriptionThread.UIThread, ServiceLocator.Get<ClientSettings>().HotSpotsTreeShowExcludedComponents.Id);
			EventRouter.SubscribeTo<SettingValueChangedEvent>(e => updateLowerPane(true),
				EventSubscriptionThread.UIThread, ServiceLocator.Get<ClientSettings>().HotSpotsTreeShowTestProjects.Id);
			EventRouter.SubscribeTo<HotSpotsToggleLineInclusionEvent>(e => updateLowerPane(true), EventSubscriptionThread.UIThread);
			EventRouter.SubscribeTo<UiScalingChangedEvent>(uiScalingChanged, EventSubscriptionThread.UIThread);
		}

		/// <summary>
		/// Every 200 ms, if the split container width differs from the window width, shrinks the
		/// window by one pixel and grows it back. Each step changes Size, so TestsWindow_Resize
		/// runs applyLayout twice and the container is stretched to the window again; when the
		/// widths already agree the tick does nothing.
		/// </summary>
		private void forceResize()
		{
			var forceResizeTimer = new Timer { Interval = 200 };
			forceResizeTimer.Tick += delegate
			{
				if (TestResultsSplitContainer.Width == Width)
					return;

				Width--;
				Width++;

			};
			forceResizeTimer.Start();
		}

		/// <summary>
		/// Pushes the new UiScaling value to all four grids, then recolours and lays out again,
		/// since font and item sizes depend on the scaling factor.
		/// </summary>
		private void uiScalingChanged(UiScalingChangedEvent e)
		{
			TestTree.UiScaling = UiScaling;
		    ExecutionStepsTree.UiScaling = UiScaling;
		    HotSpotsTree.UiScaling = UiScaling;
		    LogSummaryTree.UiScaling = UiScaling;

            bindToColors();
			doWithExceptionHandling(applyLayout);
		}

		/// <summary>
		/// Toggles hot-spot exclusion for the selected rows and all their descendants. The
		/// direction is set by the focused row alone: if its Id is already in the exclusion list,
		/// every selected subtree is included, otherwise every selected subtree is excluded.
		/// </summary>
		public void AdjustLineExclusions()
		{
			doWithExceptionHandling(() =>
			{
				var selectedHotSpotsRows = HotSpotsTree.GetSelection().Cast<HotSpotsTestWindowTreeRow>().ToArray();

				if (selectedHotSpotsRows.Length == 0)
					return;

				var lineExclusionsSetting = ServiceLocator.Get<ClientSettings>().HotSpotsLineExclusionList;
				var exclusions = lineExclusionsSetting.Get().ToList();

				// The focused row is read even though the loop works on the selection, so a mixed
				// selection all moves in one direction.
				if (exclusions.Contains(((HotSpotsTestWindowTreeRow)HotSpotsTree.FocusedRow).Id))
				{
					selectedHotSpotsRows.Do(row => includeLineChildren(row, exclusions));
				}
				else
				{
					selectedHotSpotsRows.Do(row => excludeLineChildren(row, exclusions));
				}

				// The new list is written to the target chosen by the share setting, and the other
				// target is set to null, so the list lives in exactly one of the two places
				// afterwards.
				var shareWithSolution = ServiceLocator.Get<ClientSettings>().ShareHotspotComponentsExcludedByNCrunch.Get();
				ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(
					new TargetedSetting(lineExclusionsSetting, new SnapshotSettingsTarget(shareWithSolution)), new HotSpotsLineExclusions(exclusions.ToArray()));

				ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(
					new TargetedSetting(lineExclusionsSetting, new SnapshotSettingsTarget(shareWithSolution == false)), null);
			});
		}

		/// <summary>
		/// Removes the row Id and recurses through ChildRows depth first; the list is changed in
		/// place and written back by AdjustLineExclusions.
		/// </summary>
		private void includeLineChildren(HotSpotsTestWindowTreeRow row, List<string> exclusions)
		{
			exclusions.Remove(row.Id);
			row.ChildRows.Do(r => includeLineChildren((HotSpotsTestWindowTreeRow)r, exclusions));
		}

		/// <summary>
		/// Mirror of includeLineChildren: appends the row Id and then the Ids of all its
		/// descendants.
		/// </summary>
		private void excludeLineChildren(HotSpotsTestWindowTreeRow row, List<string> exclusions)
		{
			exclusions.Add(row.Id);
			row.ChildRows.Do(r => excludeLineChildren((HotSpotsTestWindowTreeRow)r, exclusions));
		}

		/// <summary>
		/// Copies the five test counts into the graph sections in their fixed order and redraws;
		/// ignored while the window is not open.
		/// </summary>
		private void engineStateUpdatedEvent(EngineStateUpdatedEvent engineStateUpdatedEvent)
		{
			if (!IsOpen)
				return;

			StatusTestCounts testCount = engineStateUpdatedEvent.StateSummary.TestCounts;
			_testResultsSections[0].Value = testCount.CountOfTestsCurrentlyFailing;
			_testResultsSections[1].Value = testCount.CountOfTestsRecentlyFailing;
			_testResultsSections[2].Value = testCount.CountOfTestsNotRun;
			_testResultsSections[3].Value = testCount.CountOfTestsCurrentlyPassing;
			_testResultsSections[4].Value = testCount.CountOfTestsRecentlyPassing;

			Graph.RefreshData();
		}

		/// <summary>
		/// Restores every persisted view state. A layout is applied only when one is stored, while
		/// sort orders are applied in every case. The cached perf and hot-spot times are reset so
		/// the next data to arrive is bound even if it matches, and publishing the filters is
		/// queued through QueuedActionHandler rather than run inline.
		/// </summary>
		protected override void ApplySettings()
		{
			var settings = ServiceLocator.Get<ClientSettings>();

			var layoutData = settings.TestsWindowTreeLayout.Get();
			if (layoutData != null)
				TestTree.SetTreeLayoutData(layoutData);
			TestTree.SetTreeSortOrder(settings.TestsWindowTreeSortOrder.Get());

			var executionStepsTreeLayoutData = settings.TestsWindowExecutionStepsTreeLayout.Get();
			if (executionStepsTreeLayoutData != null)
				ExecutionStepsTree.SetTreeLayoutData(executionStepsTreeLayoutData);
			ExecutionStepsTree.SetTreeSortOrder(settings.TestsWindowExecutionStepsTreeSortOrder.Get());

			var hotSpotsTreeLayoutData = settings.HotSpotsTestsWindowTreeLayout.Get();
			if (hotSpotsTreeLayoutData != null)
				HotSpotsTree.SetTreeLayoutData(hotSpotsTreeLayoutData);
			HotSpotsTree.SetTreeSortOrder(settings.HotSpotsTestsWindowTreeSortOrder.Get());

			var menuOptionSettings = settings.TestsWindowMenuOptions.Get();
			if (menuOptionSettings != null)
				setMenuOptionCheckedSettings(menuOptionSettings);

            var logSummaryLayoutData = settings.LogSummaryLayout.Get();
            if (logSummaryLayoutData != null)
                LogSummaryTree.SetTreeLayoutData(logSummaryLayoutData);
            LogSummaryTree.SetTreeSortOrder(settings.LogSummarySortOrder.Get());

            // Binds the splitter to its stored distance; every splitter move re-runs applyLayout
            // through OnMoveAction.
            var splitterDistanceStorage = new SplitterDistanceStorage(TestResultsSplitContainer, settings.TestsWindowSplitterDistance, 50);
			splitterDistanceStorage.OnMoveAction = applyLayout;

			_currentPerfDataStartTime = DateTime.MinValue;
			_currentHotSpotsDataLastRunTime = DateTime.MinValue;
			_menuOptions.ApplySettings();
			_hotSpotsMenuOptions.ApplySettings();
			QueuedActionHandler.QueueCoreAction(publishFiltersChangedEvent, false);
		}

		/// <summary>
		/// Both menus read the same dictionary, and the filters are republished so the grid matches
		/// the restored choices.
		/// </summary>
		private void setMenuOptionCheckedSettings(IDictionary<string, bool> settings)
		{
			_menuOptions.SelectOptionsFromSettings(settings);
			_hotSpotsMenuOptions.SelectOptionsFromSettings(settings);
			publishFiltersChangedEvent();
		}

		/// <summary>
		/// Saves only the main menu's selection state; hot-spot menu choices are not written here.
		/// </summary>
		public void AfterToolMenuOptionSelected()
		{
			SetUserSetting(ServiceLocator.Get<ClientSettings>().TestsWindowMenuOptions, _menuOptions.GetSelectionState());
		}

		public Control GetControl()
		{
			return this;
		}

		/// <summary>
		/// Creating and showing the tool window is queued onto the UI thread, so it is safe to call
		/// from any thread.
		/// </summary>
		public static void ShowAndFocus()
		{
			QueuedActionHandler.QueueUIAction(() =>
			{
				var window = ServiceLocator.Get<IPackageServiceProvider>().CreateResultsToolWindow();
				window.Show();
			});
		}

		/// <summary>
		/// Only records the test; focusing happens in testTreeUpdated, which tries _testToFocusOn
		/// after every rebind.
		/// </summary>
		public static void FocusOnTest(TestName test)
		{
			var window = ServiceLocator.Get<TestsWindow>();
			window._testToFocusOn = test;
		}

		/// <summary>
		/// Runs after base initialisation inside one error handler. Menus are created before
		/// bindToColors, which refreshes their item state. Each grid is bound to an empty
		/// collection of its row type before the hot-spot column handlers are attached and the
		/// first layout is applied.
		/// </summary>
		protected override void Initialise()
		{
			base.Initialise();

			ErrorHandler.DoWithErrorHandling(() =>
				{
					ServiceLocator.Get<IContextualCommandController>();
					EventRouter.SubscribeTo<TestTreeUpdatedEvent>(testTreeUpdated, EventSubscriptionThread.UIThread);
					// The progress overlay is hosted in WPF (ElementHost); where WPF can't load, the window goes on without it.
					ErrorHandler.DoWithErrorHandling(() => ServiceLocator.Get<LoadingJellybean>().Initialise(TestTree, false, null, new[] { ProgressActivityType.Building, ProgressActivityType.Testing }));
					_menuOptions.CreateMenuOptions(this);
					_hotSpotsMenuOptions.CreateMenuOptions();
					bindToColors();
					alignLowerPaneStructureWithConfig();

					TestTree.BindToRows(new TreeGridRowCollection(), typeof(TestTreeRow));
					ExecutionStepsTree.BindToRows(new TreeGridRowCollection(), typeof(TestPerfDataRow));
                    HotSpotsTree.BindToRows(new TreeGridRowCollection(), typeof(HotSpotsTestWindowTreeRow));
                    LogSummaryTree.BindToRows(new TreeGridRowCollection(), typeof(LogSummaryRow));

                    // Columns exist here because of the bind just above; each one asks
                    // getHotSpotsCustomTextFormat for a per-row format.
                    foreach (var column in HotSpotsTree.Columns)
                        column.GetCustomTextFormat += getHotSpotsCustomTextFormat;

					applyLayout();
				});
		}

		/// <summary>
		/// Returns null for rows that are excluded from aggregation, out of date and updating all
		/// false; any row with one of these set gets the faded _excludedTextBrush built in
		/// bindToColors.
		/// </summary>
		private TreeGridTextFormat getHotSpotsCustomTextFormat(TreeGridRow row)
		{
			var hotsRow = (HotSpotsTestWindowTreeRow)row;

			if (!hotsRow.IsExcludedFromAggregation && !hotsRow.IsOutOfDate && !hotsRow.IsUpdating)
				return null;

			return new TreeGridTextFormat{ TextBrush = _excludedTextBrush };
		}

		// This is called when the user resizes a column in the log summary.
		private void LogSummaryTree_LayoutUpdated(object sender, EventArgs e)
		{
			ErrorHandler.DoWithErrorHandling(
				() => SetUserSetting(ServiceLocator.Get<ClientSettings>().LogSummaryLayout, LogSummaryTree.GetTreeLayoutData()));
		}


		private void LogSummaryTree_SortOrderChanged(object sender, EventArgs e)
		{
			ErrorHandler.DoWithErrorHandling(
				() => SetUserSetting(ServiceLocator.Get<ClientSettings>().LogSummarySortOrder, LogSummaryTree.GetTreeSortOrder()));
		}

		/// <summary>
		/// Re-aligns the trace-output scrollbar after the user drags the splitter between the two
		/// panes.
		/// </summary>
		private void TestResultsSplitContainer_SplitterMoved(object sender, SplitterEventArgs e)
		{
			ErrorHandler.DoWithErrorHandling(() =>
				{
					TestOutputText.AlignScrollbar();
				});
		}

		/// <summary>
		/// Sizes the tab headers to the scaling factor and stacks the execution-step tree under its
		/// toolbar. For example, a factor of 1.5 gives tab items of 187 by 27 pixels (125 × 1.5 and
		/// 18 × 1.5, truncated).
		/// </summary>
		private void alignLowerPaneStructureWithConfig()
		{
			_scaling.SuppressHostSizeTranslation(this, () =>
				{
					TabControl.ItemSize = new Size((int)(125 * ScalingFactor), (int)(18 * ScalingFactor));
					ExecutionStepsTab.Height = OutputTab.Height = TabControl.Height - OutputTab.Top;
					ExecutionStepsTree.Top = ExecutionStepsToolBar.Height;
					ExecutionStepsTree.Height = ExecutionStepsTab.Height - ExecutionStepsToolBar.Height;

					TestOutputText.Top = 2;
					TestOutputText.Left = 0;
					TestOutputText.Width = TestOutputText.Parent.Width;
					TestOutputText.Height = TestOutputText.Parent.Height;
				});
		}

		/// <summary>
		/// Lists the test name of every TestRow in the grid, hidden ones included, since AllRows is
		/// walked; expects _rows to have been set by a tree update already.
		/// </summary>
		public IList<TestName> GetVisibleTests()
		{
			return _rows.AllRows
				.Where(n => n is TestRow)
				.Cast<TestRow>()
				.Select(n => ((SimplifiedTest)n.GetContextualObject()).TestName).ToList();
		}

		/// <summary>
		/// Applies the current theme colours to every control. New brushes are built on each call,
		/// and the split container and graph use the background tinted by 10 toward the foreground,
		/// so the gaps between panes stand apart from the panes themselves.
		/// </summary>
		private void bindToColors()
		{
			var colors = ServiceLocator.Get<ColorCoordinator>();
			var foreground = colors.CurrentForegroundColor;
			var background = colors.CurrentBackgroundColor;

			BackColor = Color.FromArgb(background.ToArgb());
			ForeColor = Color.FromArgb(foreground.ToArgb());

			var secondaryForegroundColor = colors.CurrentSecondaryForegroundColor;
			var significantColor = Color.FromArgb(secondaryForegroundColor.ToArgb());
			// Insignificant execution steps use the secondary foreground tinted by 31 toward the
			// secondary background.
			var insignificantColor = Color.FromArgb(secondaryForegroundColor.Tint(colors.CurrentSecondaryBackgroundColor, 31).ToArgb());

			_significantExecutionStepFormat = new TreeGridTextFormat { TextBrush = new SolidBrush(significantColor) };
			_insignificantExecutionStepFormat = new TreeGridTextFormat { TextBrush = new SolidBrush(insignificantColor) };

			TestTree.SetColors(foreground, background);
			TestOutputText.SetColors(foreground, background);
			ExecutionStepsTree.SetColors(foreground, background);
            HotSpotsTree.SetColors(foreground, background);
            LogSummaryTree.SetColors(foreground, background);
            TestResultsSplitContainer.BackColor = Graph.BackColor = Color.FromArgb(background.Tint(foreground, 10).ToArgb());
			TestResultsSplitContainer.Panel1.BackColor = TestResultsSplitContainer.Panel2.BackColor = NotificationLabel.BackColor = BackColor;

			TestResultsSplitContainer.Panel1.ForeColor = TestResultsSplitContainer.Panel2.ForeColor = hotSpotsToolStrip.ForeColor = TreeViewToolMenu.ForeColor =
                NotificationLabel.ForeColor = ForeColor;

			TreeViewToolMenu.BindColors(foreground, background);
			ExecutionStepsToolBar.BindColors(foreground, background);
			hotSpotsToolStrip.BindColors(foreground, background);
			
            foreach (var tab in TabControl.TabPages)
			{
				var t = (TabPage)tab;
				t.ForeColor = ForeColor;
				t.BackColor = BackColor;
			}

			TabControl.SetColors(foreground, background);

			_menuOptions.RefreshMenuItemVisibleState();
			_hotSpotsMenuOptions.RefreshMenuItemVisibleState();
			_excludedTextBrush = new SolidBrush(Color.FromArgb(foreground.Tint(background, 50).ToArgb()));
		}

		/// <summary>
		/// Shows the engine message and tints the label background by 10 toward the colour given
		/// with the event.
		/// </summary>
		private void stateNotification(EngineStateNotificationEvent e)
		{
			NotificationLabel.Text = e.Message;
			NotificationLabel.BackColor = Color.FromArgb(new LightweightColor(BackColor.ToArgb()).Tint(e.Color, 10).ToArgb());
		}

		/// <summary>
		/// Applies a tree update. A non-null Changes set is merged into the existing _rows,
		/// otherwise the event's Rows replace them entirely. After the rebind, any pending focus is
		/// tried, a default row is picked if nothing is selected, and the lower pane and menu state
		/// are refreshed with triggeredByUser false, so unchanged per-test data is not requested
		/// again.
		/// </summary>
		private void testTreeUpdated(TestTreeUpdatedEvent e)
		{
			doWithExceptionHandling(() =>
				{
					if (!IsOpen)
						return;

					using (new PerformanceCriticalSection("Test Tree Updated"))
					{
						if (e.Changes != null)
						{
							_rows.ApplyChangeSet(e.Changes);
						}
						else
						{
							_rows = e.Rows;
						}

						_insideUpdate = true;
						TestTree.BindToRows(_rows, typeof(TestTreeRow));
						_insideUpdate = false;

						// The pending test is cleared only when a row was found; otherwise it
						// waits for a later update.
						if (_testToFocusOn != null && tryFocusOnTest(_testToFocusOn))
							_testToFocusOn = null;

						if (TestTree.GetSelection().Length == 0)
							selectDefaultRow();

						using (new PerformanceCriticalSection("Render Test Output"))
							updateLowerPane(false);

						_menuOptions.ReactToSelectedNodes(SelectedTestTreeNodes);
					}
				});
		}

		/// <summary>
		/// A row is focused now if it exists; otherwise the test is kept so the next tree update
		/// can focus it.
		/// </summary>
		private void testSelected(TestName testName)
		{
			if (!IsOpen)
				return;

			if (!tryFocusOnTest(testName))
				_testToFocusOn = testName;
		}

		private bool tryFocusOnTest(TestName test)
		{
			// The first row found for the test is focused, and the selection is published for
			// other views. Before the first tree update there are no rows to focus.
			if (_rows == null)
				return false;

			var row = _rows.AllRows.OfType<TestAssociatedRow>().FirstOrDefault(r => r.Test.TestName == test);

			if (row == null)
				return false;

			TestTree.SetFocusedRow(row);

			EventRouter.Publish(new TestsWindowTestSelectedEvent(row.Test.TestName));

			return true;
		}

		/// <summary>
		/// Focuses the deepest first descendant of the first expanded row, following ChildRows[0]
		/// at each level; does nothing when no row is expanded.
		/// </summary>
		private void selectDefaultRow()
		{
			if (_rows.ExpandedRows.Count == 0)
				return;

			var lowestRow = getLowestChildRow(_rows.ExpandedRows[0]);

			TestTree.SetFocusedRow(lowestRow);
		}

		private TreeGridRow getLowestChildRow(TreeGridRow parentNode)
		{
			if (parentNode.ChildRows.Count == 0)
				return parentNode;

			return getLowestChildRow(parentNode.ChildRows[0]);
		}

		/// <summary>
		/// Shift+F10 opens the test grid's context menu; returning true keeps the key from being
		/// processed further.
		/// </summary>
		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			if (keyData == (Keys.Shift | Keys.F10))
			{
				doWithExceptionHandling(openContextMenu);
				return true;

			}

			return base.ProcessCmdKey(ref msg, keyData);
		}

		/// <summary>
		/// A right-button release on the test grid opens the context menu for the current
		/// selection.
		/// </summary>
		private void Tree_MouseUp(object sender, MouseEventArgs e)
		{
			doWithExceptionHandling(() =>
			{
				if (e.Button == MouseButtons.Right)
					openContextMenu();
			});
		}

		private void LogSummaryTree_MouseUp(object sender, MouseEventArgs e)
		{
			doWithExceptionHandling(() =>
			{
				if (e.Button == MouseButtons.Right)
					ContextMenuHelper.OpenContextMenu(LogSummaryRow.GetCommandContextForNodes(SelectedLogSummaryNodes).WithAdjective("selected"), ScalingFactor, null);
			});
		}

		private void openContextMenu()
		{
			ContextMenuHelper.OpenContextMenu(TestTreeRow.GetCommandContextForNodes(SelectedTestTreeNodes).WithAdjective("selected"), ScalingFactor, null);
		}

		private IEnumerable<TestTreeRow> SelectedTestTreeNodes
		{
			get
			{
				return TestTree
					.GetSelection()
					.Cast<TestTreeRow>();
			}
		}

		private IEnumerable<LogSummaryRow> SelectedLogSummaryNodes
		{
			get
			{
				return LogSummaryTree.GetSelection().Cast<LogSummaryRow>();
			}
		}

		/// <summary>
		/// Refreshes only the lower tab that is selected. triggeredByUser true forces a new request
		/// even for data already shown, while false lets each update method skip unchanged data.
		/// </summary>
		private void updateLowerPane(bool triggeredByUser)
		{
			if (_insideUpdate)
				return;

			var selectedNode = (TestTreeRow)TestTree.FocusedRow;

			if (TabControl.SelectedTab == ExecutionStepsTab)
			{
				updateExecutionSteps(selectedNode, triggeredByUser);
				return;
			}
            
			if (TabControl.SelectedTab == hotSpotsTab)
			{
				updateHotSpots(selectedNode, triggeredByUser);
				return;
			}
            
			if (TabControl.SelectedTab == LogSummaryTab)
            {
                updateLogSummary(selectedNode, triggeredByUser);
                return;
            }
            
			if (TabControl.SelectedTab == OutputTab)
				updateTraceOutput(selectedNode);
		}

		/// <summary>
		/// The output box is re-fitted to its tab first. With no focused row the text is cleared.
		/// Identical output returns early, and the text is replaced only when there is no previous
		/// output or the new text's context doesn't match the one shown; otherwise the text on
		/// screen stays and _currentTraceOutput keeps the earlier value.
		/// </summary>
		private void updateTraceOutput(TestTreeRow selectedNode)
		{
			_scaling.SuppressHostSizeTranslation(this, () =>
				{
					TestOutputText.Top = 2;
					TestOutputText.Left = 0;
					TestOutputText.Width = TestOutputText.Parent.Width;
					TestOutputText.Height = TestOutputText.Parent.Height;
				});

			if (selectedNode == null)
			{
				TestOutputText.SetContent(string.Empty, new List<Hyperlink>());
				_currentTraceOutput = null;
				return;
			}

			TestOutputText.IsFaded = selectedNode.IsOutOfDate;

			var newOutput = selectedNode.GetTraceOutput();

			if (_currentTraceOutput != null && newOutput.IsIdenticalTo(_currentTraceOutput))
				return;

			if (_currentTraceOutput == null || !newOutput.TraceOutputText.HasContextMatching(_currentTraceOutput.TraceOutputText))
			{
				_currentTraceOutput = newOutput;

				// In this case we need to refresh the text.
				var linkedContent = newOutput.TraceOutputText.GetLinkedContent();
				TestOutputText.SetContent(linkedContent.Text, linkedContent.Hyperlinks);
			}
		}

		/// <summary>
		/// Only test-associated rows have execution steps; any other row hides the tree. Without a
		/// user trigger the request is skipped when the row's PerfDataStartTime and test name equal
		/// those already shown.
		/// </summary>
		private void updateExecutionSteps(TestTreeRow selectedNode, bool triggeredByUser)
		{
			if (selectedNode == null || !(selectedNode is TestAssociatedRow))
			{
				ExecutionStepsTree.Visible = false;
				return;
			}

			if (triggeredByUser)
				ExecutionStepsTree.Visible = true;
			else
			{
				var test = (TestAssociatedRow)selectedNode;
				if (selectedNode.PerfDataStartTime == _currentPerfDataStartTime && test.Test.TestName == _currentPerfTestName)
					return;
			}

			// The reply arrives asynchronously as TestPerfDataProvidedEvent and is handled in
			// testPerfDataProvided.
			EventRouter.Publish(new TestPerfDataRequestedEvent(((TestAssociatedRow)selectedNode).Test.TestName));
		}

		/// <summary>
		/// Like updateExecutionSteps but keyed on LastRun. When the data shown is still current,
		/// its rows are only greyed if the test itself is out of date; otherwise the current rows
		/// are greyed while fresh data is requested.
		/// </summary>
		private void updateHotSpots(TestTreeRow selectedNode, bool triggeredByUser)
		{
			if (selectedNode == null || !(selectedNode is TestAssociatedRow))
			{
				HotSpotsTree.Visible = false;
				return;
			}

			if (triggeredByUser)
				HotSpotsTree.Visible = true;
			else
			{
				var test = (TestAssociatedRow)selectedNode;
			    if (selectedNode.LastRun == _currentHotSpotsDataLastRunTime && test.Test.TestName == _currentHotSpotsTestName)
				{
					if(test.IsOutOfDate)
						markHotSpotsOutOfDate();
					return;
				}
			}

			markHotSpotsOutOfDate();
			EventRouter.Publish(new HotSpotsDataRequestedEvent(((TestAssociatedRow)selectedNode).Test.TestName));
		}

        /// <summary>
        /// The log summary is requested only on a user trigger; a tree update leaves its contents
        /// as they are. Rows without RDI data hide the tree.
        /// </summary>
        private void updateLogSummary(TestTreeRow selectedNode, bool triggeredByUser)
        {
            _scaling.SuppressHostSizeTranslation(this, () =>
                {
                    LogSummaryTree.Top = 2;
                    LogSummaryTree.Left = 0;
                    LogSummaryTree.Width = LogSummaryTree.Parent.Width;
                    LogSummaryTree.Height = LogSummaryTree.Parent.Height;
                });

            if (selectedNode == null || !(selectedNode is TestAssociatedRow) || !selectedNode.IsRdiDataAvailable)
            {
                LogSummaryTree.Visible = false;
                return;
            }

            if (triggeredByUser)
            {
                LogSummaryTree.Visible = true;
                EventRouter.Publish(new LogSummaryRequestedEvent(((TestAssociatedRow)selectedNode).Test.TestName));
            }
        }

		/// <summary>
		/// Marks every hot-spot row out of date and rebinds, so getHotSpotsCustomTextFormat draws
		/// them faded; does nothing before any hot-spot data has arrived.
		/// </summary>
		private void markHotSpotsOutOfDate()
		{     
			if(_hotSpotsRows != null)
			{
				_hotSpotsRows.AllRows.Cast<HotSpotsTestWindowTreeRow>().Do(r => r.IsOutOfDate = true);
				HotSpotsTree.BindToRows(_hotSpotsRows, typeof(HotSpotsTestWindowTreeRow));
			}
		}

		/// <summary>
		/// Replies arrive asynchronously, so they are applied only if a test-associated row is
		/// still focused, the given tab is still selected and the row is for the same test. For
		/// example, data for test A is dropped if the user has since focused test B or switched to
		/// Trace Output.
		/// </summary>
		private bool checkDataIsRelevant(TabPage tabPage, TestName test)
		{
			var selectedNode = (TestTreeRow)TestTree.FocusedRow;

			if (selectedNode == null || !(selectedNode is TestAssociatedRow))
				return false;

			if (TabControl.SelectedTab != tabPage)
				return false;

			if (((TestAssociatedRow)selectedNode).Test.TestName != test)
				return false;

			return true;
		}

        /// <summary>
        /// A non-null message becomes the placeholder text, and null rows are bound as an empty
        /// collection so the grid still shows.
        /// </summary>
        private void logSummaryProvided(LogSummaryProvidedEvent e)
        {
            if (!checkDataIsRelevant(LogSummaryTab, e.Test))
                return;

            if (e.Message != null)
                LogSummaryTree.SetPlaceholderText(e.Message);

            LogSummaryTree.EnsureBindingExists(typeof(LogSummaryRow));
            LogSummaryTree.BindToRows(e.Rows ?? new TreeGridRowCollection(), typeof(LogSummaryRow));
            LogSummaryTree.Visible = true;
        }

		/// <summary>
		/// Binds hot-spot data for the focused test. The grid scrolls to the top only when the test
		/// changes, so refreshing the same test keeps its scroll position. A null LastRun is stored
		/// as DateTime.MinValue, and rows are greyed at once when the test row is out of date.
		/// </summary>
		private void hotSpotsDataProvided(HotSpotsDataProvidedEvent e)
		{
			if (!checkDataIsRelevant(hotSpotsTab, e.TestName))
				return;

			if (_currentHotSpotsTestName != e.TestName)
				HotSpotsTree.ScrollToTop();

			var focusedRow = (TestTreeRow)TestTree.FocusedRow;
			var associatedRow = (TestAssociatedRow)focusedRow;
			_currentHotSpotsDataLastRunTime = focusedRow.LastRun ?? DateTime.MinValue;
			_currentHotSpotsTestName = e.TestName;

			HotSpotsTree.EnsureBindingExists(typeof(HotSpotsTestWindowTreeRow));

			_hotSpotsRows = e.HotSpotsData;
			if (associatedRow.IsOutOfDate)
			{     
				_hotSpotsRows.AllRows.Cast<HotSpotsTestWindowTreeRow>().Do(r => r.IsOutOfDate = true);
			}
			HotSpotsTree.BindToRows(_hotSpotsRows, typeof(HotSpotsTestWindowTreeRow));
			HotSpotsTree.Visible = true;
			adjustExcludeLineButtonSelectionStatus();
		}

		/// <summary>
		/// Drops a reply that matches the start time and test name already bound, which keeps a
		/// forced request for the same data from rebinding.
		/// </summary>
		private void testPerfDataProvided(TestPerfDataProvidedEvent e)
		{
			if (!checkDataIsRelevant(ExecutionStepsTab, e.Test))
				return;

			var focusedRow = (TestTreeRow)TestTree.FocusedRow;
			var associatedRow = (TestAssociatedRow)focusedRow;
			if (focusedRow.PerfDataStartTime == _currentPerfDataStartTime && associatedRow.Test.TestName == _currentPerfTestName)
				return;
			_currentPerfDataStartTime = focusedRow.PerfDataStartTime;
			_currentPerfTestName = e.Test;

			ExecutionStepsTree.EnsureBindingExists(typeof(TestPerfDataRow));

			// The colour handler is added to each column every time new data is bound.
			foreach (var column in ExecutionStepsTree.Columns)
				column.GetCustomTextFormat += getExecutionStepRowTextColor;

			ExecutionStepsTree.ClearExpansionOverrides();
			ExecutionStepsTree.BindToRows(e.Rows, typeof(TestPerfDataRow));
			ExecutionStepsTree.Visible = true;
		}

		/// <summary>
		/// Rows with Significance of 15 or more use the significant brush: 20 gives the significant
		/// format and 14 the insignificant one.
		/// </summary>
		private TreeGridTextFormat getExecutionStepRowTextColor(TreeGridRow row)
		{
			var testPerfData = (TestPerfDataRow)row;
			if (testPerfData.Significance >= 15)
				return _significantExecutionStepFormat;

			return _insignificantExecutionStepFormat;
		}

		/// <summary>
		/// A tab switch re-lays out the pane and forces the new tab to request its data.
		/// </summary>
		private void TabControl_SelectedIndexChanged(object sender, EventArgs e)
		{
			ErrorHandler.DoWithErrorHandling(() =>
				{
					applyLayout();
					updateLowerPane(true);
				});
		}

		/// <summary>
		/// Resets the search box to its placeholder and publishes an empty search, unless it
		/// already shows the placeholder or has focus, so typing is not interrupted.
		/// </summary>
		private void clearSearch()
		{
			if (_menuOptions.SearchMenuOptionText != "(Search)" && !_menuOptions.SearchMenuOptionHasFocus)
			{
				_menuOptions.SearchMenuOptionText = "(Search)";
				EventRouter.Publish(new TestsWindowSearchTextChangedEvent(string.Empty));
			}
		}

		public void AddDataFilter(TestTreeUIFilter filter)
		{
			clearSearch();
			_dataFilters.Add(filter);
			publishFiltersChangedEvent();
		}

		/// <summary>
		/// List.Remove drops only the first equal filter; the search is cleared and filters
		/// republished either way.
		/// </summary>
		public void RemoveDataFilter(TestTreeUIFilter filter)
		{
			clearSearch();

			_dataFilters.Remove(filter);
			publishFiltersChangedEvent();
		}

		private void publishFiltersChangedEvent()
		{
			EventRouter.Publish(new TestTreeFiltersChangedEvent(_dataFilters.ToArray()));
		}

		/// <summary>
		/// Logs any exception through IErrorHandler and swallows it, so an event handler never lets
		/// an exception escape into the UI message loop.
		/// </summary>
		private static void doWithExceptionHandling(Action action)
		{
			try
			{
				action();
			}
			catch (Exception ex)
			{
				ServiceLocator.Get<IErrorHandler>().LogException(ex);
			}
		}

		public override string Caption
		{
			get { return "NCrunch Tests"; }
		}

		/// <summary>
		/// true means side-by-side panes (Vertical orientation) and false means stacked panes.
		/// </summary>
		public bool SplitPanesVertically
		{
			get { return TestResultsSplitContainer.Orientation == Orientation.Vertical; }
			set { TestResultsSplitContainer.Orientation = value ? Orientation.Vertical : Orientation.Horizontal; }
		}

		/// <summary>
		/// Only leaf rows react; a row with children ignores the double-click.
		/// </summary>
		private void Tree_DoubleClick(object sender, EventArgs e)
		{
			doWithExceptionHandling(() =>
				{
					var testTreeNode = (TestTreeRow)TestTree.FocusedRow;
					if (testTreeNode != null && !testTreeNode.ChildRows.Any())
					{
						testTreeNode.DoubleClick();
					}
				});
		}

		/// <summary>
		/// Refreshes the lower pane as a user change and publishes the first selected test name, or
		/// null when the selection holds no test rows.
		/// </summary>
		private void Tree_SelectionChanged(object sender, EventArgs e)
		{
			doWithExceptionHandling(() =>
				{
					updateLowerPane(true);
					_menuOptions.ReactToSelectedNodes(SelectedTestTreeNodes);
					EventRouter.Publish(new TestsWindowTestSelectedEvent(SelectedTestTreeNodes.OfType<TestAssociatedRow>().Select(t => t.Test.TestName).FirstOrDefault()));
				});
		}

		/// <summary>
		/// Empties the grid and sets the graph to 0, 0, 0, 0, 100, so only the last section is
		/// drawn.
		/// </summary>
		protected override void ClearData()
		{
			doWithExceptionHandling(() =>
				{
					TestTree.BindToRows(new TreeGridRowCollection(new List<TreeGridRow>(0)), typeof(TestTreeRow));
					_testResultsSections[0].Value = 0;
					_testResultsSections[1].Value = 0;
					_testResultsSections[2].Value = 0;
					_testResultsSections[3].Value = 0;
					_testResultsSections[4].Value = 100;

					Graph.RefreshData();
				}
			);
		}

		/// <summary>
		/// Enter (13) acts like a double-click. Characters above 39 up to 172 start a search with
		/// that character: 'a' (97) and '(' (40) do, while space (32) does not.
		/// </summary>
		private void Tree_KeyPress(object sender, KeyPressEventArgs e)
		{
			doWithExceptionHandling(() =>
				{
					if (e.KeyChar == 13)
					{
						Tree_DoubleClick(sender, null);
						e.Handled = true;
					}

					if ((byte)e.KeyChar > 39 && (byte)e.KeyChar <= 172)
					{
						_menuOptions.EnterSearch(e.KeyChar);
						e.Handled = true;
					}
				});
		}

		private void Tree_LayoutUpdated(object sender, EventArgs e)
		{
			ErrorHandler.DoWithErrorHandling(() =>
				SetUserSetting(ServiceLocator.Get<ClientSettings>().TestsWindowTreeLayout, TestTree.GetTreeLayoutData()));
		}

		private void ExecutionSteps_LayoutUpdated(object sender, EventArgs e)
		{
			ErrorHandler.DoWithErrorHandling(() =>
				SetUserSetting(ServiceLocator.Get<ClientSettings>().TestsWindowExecutionStepsTreeLayout, ExecutionStepsTree.GetTreeLayoutData()));
		}

		private void Tree_SortOrderChanged(object sender, EventArgs e)
		{
			ErrorHandler.DoWithErrorHandling(
				() => SetUserSetting(ServiceLocator.Get<ClientSettings>().TestsWindowTreeSortOrder, TestTree.GetTreeSortOrder()));
		}

		/// <summary>
		/// Resetting the start time makes the next execution-step reply rebind in the new order,
		/// even for the same test.
		/// </summary>
		private void ExecutionStepsTree_SortOrderChanged(object sender, EventArgs e)
		{
			ErrorHandler.DoWithErrorHandling(() =>
				{
					_currentPerfDataStartTime = DateTime.MinValue;
					SetUserSetting(ServiceLocator.Get<ClientSettings>().TestsWindowExecutionStepsTreeSortOrder, ExecutionStepsTree.GetTreeSortOrder());
				});
		}

		private void HotSpotsTree_LayoutUpdated(object sender, EventArgs e)
		{
			ErrorHandler.DoWithErrorHandling(
				() => SetUserSetting(ServiceLocator.Get<ClientSettings>().HotSpotsTestsWindowTreeLayout, HotSpotsTree.GetTreeLayoutData()));
		}

		/// <summary>
		/// Unlike the execution-step handler, this one also re-requests hot-spot data at once
		/// through updateLowerPane(true).
		/// </summary>
		private void HotSpotsTree_SortOrderChanged(object sender, EventArgs e)
		{
			ErrorHandler.DoWithErrorHandling(() =>
				{
					_currentHotSpotsDataLastRunTime = DateTime.MinValue;
					SetUserSetting(ServiceLocator.Get<ClientSettings>().HotSpotsTestsWindowTreeSortOrder, HotSpotsTree.GetTreeSortOrder());
					updateLowerPane(true);
				});
		}

		/// <summary>
		/// A null grid means the test grid. Nothing is written if the dialog is cancelled or the
		/// file is locked.
		/// </summary>
		public void ExportToCsv(TreeGrid treeGrid = null)
		{
			SaveFileDialog.DefaultExt = "csv";
			SaveFileDialog.Filter = "CSV files|*.csv|All files|*.*";
			if (SaveFileDialog.ShowDialog(this) == DialogResult.OK)
			{
				var file = FilePath.FromAbsolutePath(SaveFileDialog.FileName);
				if (checkForFileWriteAccess(file))
					(treeGrid ?? TestTree).ExportContentsToCsvFile(file);
			}
		}

		public void ExportToText(TreeGrid treeGrid = null)
		{
			SaveFileDialog.DefaultExt = "txt";
			SaveFileDialog.Filter = "Text files|*.txt|All files|*.*";
			if (SaveFileDialog.ShowDialog(this) == DialogResult.OK)
			{
				var file = FilePath.FromAbsolutePath(SaveFileDialog.FileName);
				if (checkForFileWriteAccess(file))
					(treeGrid ?? TestTree).ExportContentsToTextFile(file);
			}
		}

		/// <summary>
		/// Shows an error box and returns false when the chosen file is locked with no write
		/// access.
		/// </summary>
		private bool checkForFileWriteAccess(FilePath file)
		{
			if (file.IsLockedWithNoWriteAccess())
			{
				MessageBox.Show("NCrunch was unable to open the specified file.  Make sure the file is not locked by another process.", "Error Opening File", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}

			return true;
		}

		private void ExpandExecutionStepsButton_Click(object sender, EventArgs e)
		{
			ErrorHandler.DoWithErrorHandling(() => ExecutionStepsTree.ExpandAll());
		}

		private void CollapseExecutionStepsButton_Click(object sender, EventArgs e)
		{
			ErrorHandler.DoWithErrorHandling(() => ExecutionStepsTree.CollapseAll());
		}

		private void ExportExecutionStepsToText_Click(object sender, EventArgs e)
		{
			ErrorHandler.DoWithErrorHandling(() => ExportToText(ExecutionStepsTree));
		}

		private void ExportExecutionStepsToCSV_Click(object sender, EventArgs e)
		{
			ErrorHandler.DoWithErrorHandling(() => ExportToCsv(ExecutionStepsTree));
		}

		/// <summary>
		/// Skips layout when the size is unchanged since the last handled resize.
		/// </summary>
		private void TestsWindow_Resize(object sender, EventArgs e)
		{
			ErrorHandler.DoWithErrorHandling(() =>
			{
				var currentSize = Size;
				if (currentSize == _lastResizeSize)
					return;
				_lastResizeSize = currentSize;
				applyLayout();
			});
		}

		/// <summary>
		/// Lays out every control by hand. In horizontal mode widths follow the window, and in
		/// vertical mode the tab control takes the full height. Top to bottom the order is tool
		/// menu, label, graph, then the test grid, which overlaps the graph by one scaled pixel. At
		/// factor 1, a 318-pixel panel with a 25-pixel tool menu leaves the grid 318 − 20 − 25 − 2
		/// = 271 pixels high.
		/// </summary>
		private void applyLayout()
		{
			_scaling.SuppressHostSizeTranslation(this, () =>
				{
					// I have no idea why, but if you don't shift up a bit, there's an empty vertical space at the bottom of the layout
					if (UiScaling.GetSystemScale() > 1)
						TestResultsSplitContainer.Height = (int)(Height - 10 * UiScaling.GetScalingFactor(this));
					else TestResultsSplitContainer.Height = Height;
					TestResultsSplitContainer.Width = Width;

					if (TestResultsSplitContainer.Orientation == Orientation.Horizontal)
					{
						TestTree.Parent.Width = TabControl.Parent.Width = TabControl.Width = Width;
					}
					else
					{
						TabControl.Parent.Height = TabControl.Height = TestResultsSplitContainer.Height;
					}

					foreach (var t in TabControl.TabPages)
					{
						var tab = (TabPage)t;
						tab.Width = TabControl.Width;
						tab.Height = TabControl.Height;
					}

					NotificationLabel.Width = Width;
					NotificationLabel.Height = (int)(20 * ScalingFactor);
					NotificationLabel.Top = TreeViewToolMenu.Height;

					Graph.Width = Width;
					Graph.Height = (int)(2 * ScalingFactor);
					Graph.Top = NotificationLabel.Bottom;

					TestTree.Top = Graph.Bottom - (int)(1 * ScalingFactor);
					TestTree.Height = TestTree.Parent.Height - NotificationLabel.Height - TreeViewToolMenu.Height - Graph.Height;
					TestTree.Width = TestTree.Parent.Width;

					TabControl.FillToParent();
					// The tab header height here (20 × factor) replaces the 18 × factor set in
					// alignLowerPaneStructureWithConfig.
					TabControl.ItemSize = new Size(TabControl.ItemSize.Width, (int)(20 * ScalingFactor));

					ExecutionStepsToolBar.Left = 0;
					ExecutionStepsToolBar.Top = 0;
					ExecutionStepsToolBar.Width = ExecutionStepsTab.Width;

					ExecutionStepsTree.Left = 0;
					ExecutionStepsTree.Top = ExecutionStepsToolBar.Height;
					ExecutionStepsTree.Width = ExecutionStepsTab.Width;
					ExecutionStepsTree.Height = ExecutionStepsTree.Parent.Height -
						ExecutionStepsToolBar.Height;

					LogSummaryTree.Width = LogSummaryTab.Width;

					hotSpotsToolStrip.Left = 0;
					hotSpotsToolStrip.Top = 0;
					hotSpotsToolStrip.Width = hotSpotsTab.Width;

					HotSpotsTree.Left = 0;
					HotSpotsTree.Top = hotSpotsToolStrip.Bottom;
					HotSpotsTree.Width = hotSpotsTab.Width;
					HotSpotsTree.Height = HotSpotsTree.Parent.Height - hotSpotsToolStrip.Height;
				});
		}

		private void TestsWindow_Layout(object sender, LayoutEventArgs e)
		{
			ErrorHandler.DoWithErrorHandling(applyLayout);
		}

		/// <summary>
		/// Asks the editor to open the source line of the focused hot-spot row.
		/// </summary>
		private void HotSpotsTree_DoubleClick(object sender, EventArgs e)
		{
			ErrorHandler.DoWithErrorHandling(() =>
				{
					var selectedRow = (HotSpotsTestWindowTreeRow)HotSpotsTree.FocusedRow;

					if (selectedRow != null)
						EventRouter.Publish(new JumpToDocumentLineRequestedEvent(selectedRow.Source, selectedRow.LineIndex, 1));
				});
		}

		private void HotSpotsTree_FocusedRowChanged(object sender, EventArgs e)
		{
			ErrorHandler.DoWithErrorHandling(adjustExcludeLineButtonSelectionStatus);
		}

		/// <summary>
		/// Checks the exclude-line menu option only when the focused hot-spot row is excluded; with
		/// no focused test row the option is left as it is.
		/// </summary>
		private void adjustExcludeLineButtonSelectionStatus()
		{
			if (TestTree.FocusedRow == null)
				return;

			var menuOption = ServiceLocator.Get<HotSpotsTestsWindowExcludeLineItemMenuOption>();

			var row = (HotSpotsTestWindowTreeRow)HotSpotsTree.FocusedRow;

			if (row != null && row.IsExcludedFromAggregation)
				menuOption.IsChecked = true;
			else
			{
				menuOption.IsChecked = false;
			}
		}

		/// <summary>
		/// Same dialog and lock check as ExportToCsv, but always exports the hot-spot grid.
		/// </summary>
		public void ExportHotSpotsToCsvFile()
		{
			SaveFileDialog.DefaultExt = "csv";
			SaveFileDialog.Filter = "CSV files|*.csv|All files|*.*";
			if (SaveFileDialog.ShowDialog(this) == DialogResult.OK)
			{
				var file = FilePath.FromAbsolutePath(SaveFileDialog.FileName);
				if (checkForFileWriteAccess(file))
					HotSpotsTree.ExportContentsToCsvFile(file);
			}
		}

		public void ExportHotSpotsToTextFile()
		{
			SaveFileDialog.DefaultExt = "txt";
			SaveFileDialog.Filter = "Text files|*.txt|All files|*.*";
			if (SaveFileDialog.ShowDialog(this) == DialogResult.OK)
			{
				var file = FilePath.FromAbsolutePath(SaveFileDialog.FileName);
				if (checkForFileWriteAccess(file))
					HotSpotsTree.ExportContentsToTextFile(file);
			}
		}
	}
}

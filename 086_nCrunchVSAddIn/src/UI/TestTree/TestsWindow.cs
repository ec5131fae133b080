/*
 * Hosts a test tree with three detail tabs under it: trace output, a per-step execution time tree
 * and a hot spots tree for the focused test. Engine, colour, scaling and test events arrive
 * through EventRouter subscriptions and update the pie bar, the status label and the trees. A
 * focus change on the main tree drives DrawTreeContent, which fills the trace tab directly but
 * publishes a request for perf or hot spot data and binds the reply in OnPerfDataProvided or
 * OnHotSpotsDataProvided. Pairs of last-read test names and run times act as caches that stop
 * repeat requests and rebinds. Filters, layouts, sort orders and menu selections are written back
 * to client settings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using nCrunch.VSAddIn.UI.LoadingPage;
using nCrunch.VSAddIn.UI.MenuOptions.TestsWindow;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using nCrunch.Client.Model.PerformanceTracking;
using nCrunch.Client.Settings;
using nCrunch.Client.UI;
using nCrunch.Client.UI.ContextualCommands;
using nCrunch.Client.UI.ContextualCommands.Commands;
using nCrunch.Client.UI.EngineState;
using nCrunch.Client.UI.HotSpots.Actions;
using nCrunch.Client.UI.HotSpots.Events;
using nCrunch.Client.UI.TestTree;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.VSAddIn.UI.CoveragePopupWindow;
using nCrunch.VSAddIn.UI.GridManagement;
using nCrunch.VSAddIn.UI.MenuOptions;
using nCrunch.Client.Model.Notifier;
using nCrunch.Client.Settings.EnvironmentalClientSettings;
using nCrunch.Client.UI.TestTree.TreeRows;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Settings;
using nCrunch.Common.IO;
using nCrunch.VSAddIn.UI.HotSpots;
using nCrunch.VSAddIn.UI.TextDisplayControl;
using nCrunch.VSAddIn.UI.TreeGridControl;
using nCrunch.VSAddIn.UI.TreeGridControl.Columns;
using nCrunch.Core;
using nCrunch.Core.Settings;
using nCrunch.Core.Threading;
using ISetting = nCrunch.Common.Settings.ISetting;

namespace nCrunch.VSAddIn.UI.TestTree
{
    public class TestsWindow : TestsWindowBase, IToolWindowWithMenuOptions, IHotSpotsExportingWindow
    {
        /// <summary>
        /// Initial sort for the main test tree: rows ordered by CurrentStatus, ascending.
        /// </summary>
        private readonly DataSortDirective[] _defaultSortOrder = new[]
            {
                new DataSortDirective(typeof(TestTreeRow).GetProperty (nameof(TestTreeRow.CurrentStatus)), SortOrder.Ascending)
            };

        private readonly TestsToolWindowMenuOptions _menuOptions;
        /// <summary>
        /// Active UI filters. Each change publishes a snapshot array through FireFiltersChanged, so
        /// later edits to this list do not alter an event already sent.
        /// </summary>
        private readonly IList<TestTreeUIFilter> filters = new List<TestTreeUIFilter>();
        /// <summary>
        /// Set only while OnTestTreeUpdated rebinds the main tree. Any DrawTreeContent call made
        /// during the rebind returns at once.
        /// </summary>
        private bool ignorePerfChange;
        /// <summary>
        /// Trace output last drawn. RefreshTraceTab compares new output against it to skip redraws;
        /// null forces the next output to be drawn.
        /// </summary>
        private VisualTraceOutput lastOutput;

        /// <summary>
        /// Pending focus request. FocusOnTest and a failed ChangeFocus store a name here, and each
        /// tree update retries it until a matching row appears.
        /// </summary>
        private TestName lastTestToRead;
        /// <summary>
        /// Rows last bound to the main tree. Stays null until the first TestTreeUpdatedEvent
        /// arrives.
        /// </summary>
        private TreeGridRowCollection lastTestTree;

        /// <summary>
        /// With lastPerfTestRead, the run start time and test whose perf rows are bound. A matching
        /// pair makes RefreshPerfTab skip its request and OnPerfDataProvided skip its rebind;
        /// DateTime.MinValue forces a rebind.
        /// </summary>
        private DateTime lastTestRunPerfRead;
        private TestName lastPerfTestRead;
        /// <summary>
        /// With lastTestUsedToFilterPerfTree, the run time and test whose hot spot data is bound,
        /// used by the hot spots tab the same way as the perf pair above.
        /// </summary>
        private DateTime lastTestRunUsedToFilterPerfTree;
        private TestName lastTestUsedToFilterPerfTree;
        /// <summary>
        /// Text formats for perf rows, chosen by PerfTreeColumn_GetCustomTextFormat. Both are
        /// rebuilt on every colour change.
        /// </summary>
        private TreeGridTextFormat significantTextFormat;
        private TreeGridTextFormat notSignificantTextFormat;
        /// <summary>
        /// Five bar sections in fixed order: currently failing, recently failing, not run,
        /// currently passing, recently passing. OnEngineStateUpdated and ResetTreeContent write
        /// them by index, so the order must match.
        /// </summary>
        private readonly PieSection[] pieSections;
        private readonly HotSpotsTestWindowMenuOptions _hotspotsMenuOptions;
        /// <summary>
        /// Faded brush for excluded, out-of-date or updating hot spot rows, derived from the
        /// current colours in OnUIColorsChanged.
        /// </summary>
        private Brush _outOfDateExcludedTextBrush;
        /// <summary>
        /// Hot spot rows last bound, kept so exclusions can be cleared and the rows rebound without
        /// asking for new data.
        /// </summary>
        private TreeGridRowCollection lastAggregatedExclusionGraph;

        private IContainer components;
        private ImageList imagesSmall;
        private ImageList iconImages;
        private SplitContainer mainSplitter;
        private ToolStrip toolStrip1;
        private BindingSource testTreeRowBindingSource;
        private ImageList imagesSecondary;
        private Label notRunTestsLabel;
        /// <summary>
        /// Main test tree, public and capitalised. The lowercase tree field below is the execution
        /// steps tree on the perf tab.
        /// </summary>
        public TreeGrid Tree;
        private ImageList exportImages;
        private SaveFileDialog exportFileDialog;
        private ColorAlignedTabControl traceTabControl;
        private TabPage tracePageTab;
        private TabPage tracePerfTab;
        /// <summary>
        /// Execution steps tree on the "Execution Times" tab, bound to TestPerfDataRow rows.
        /// </summary>
        private TreeGrid tree;
        private ToolStrip testExecutionProfileToolstrip;
        private ToolStripButton buttonExpandAll;
        private ToolStripButton buttonCollapseAll;
        private ToolStripSplitButton buttonExport;
        private ToolStripMenuItem exportToTextMenuItem;
        private ToolStripMenuItem exportToCsvMenuItem;
        private HorizontalPieGraph pieGraph;
        private TextDisplay traceOutputControl;
        private TabPage testWindowHotspotsTab;
        private TreeGrid testWindowHotspotsTree;
        private ImageList hotspotsImages;
        private ToolStrip hotspotsToolstrip;
        private ImageList hotspotsIconImages;
        private ImageList hotspotsExportImages;

        /// <summary>
        /// InitializeComponent must run first, because every later step uses the controls it
        /// creates. All pie sections start at 0. Registering the instance with ServiceLocator lets
        /// the static ShowAndFocus and FocusOnTest reach this window.
        /// </summary>
        public TestsWindow()
        {
            InitializeComponent();

            Tree.DataSortOrder = _defaultSortOrder;
            tree.DataSortOrder = PerformanceTreeSynchroniser.DefaultDataSortOrder;

            toolStrip1.ScaleToolStripToCorrectDpi(this);
            testExecutionProfileToolstrip.ScaleToolStripToCorrectDpi(this);
            hotspotsToolstrip.ScaleToolStripToCorrectDpi(this);

            _menuOptions = new TestsToolWindowMenuOptions(toolStrip1, this, iconImages, exportImages);
            _hotspotsMenuOptions = new HotSpotsTestWindowMenuOptions(hotspotsToolstrip, this, hotspotsIconImages,
                hotspotsExportImages);

            pieSections = new[]
                {
                    new PieSection(0, LightweightColor.Colors.Red),
                    new PieSection(0, LightweightColor.Colors.FadedRed),
                    new PieSection(0, LightweightColor.Colors.White),
                    new PieSection(0, LightweightColor.Colors.Green),
                    new PieSection(0, LightweightColor.Colors.FadedGreen)
                };

            pieGraph.SetSections(pieSections);

            ServiceLocator.Get<ITestListCoveragePopup>().SetImageListResource(imagesSmall);
            ServiceLocator.Get<IExceptionCoveragePopup>().SetImageListResource(imagesSmall);

            ServiceLocator.Instance.AddInstance(this);

            EventRouter.SubscribeTo<EngineStateNotificationEvent>(OnEngineMessageChanged);
            EventRouter.SubscribeTo<UIColorsChangedEvent>(OnUIColorsChanged);
            EventRouter.SubscribeTo<TestSelectedEvent>(OnTestSelected);
            EventRouter.SubscribeTo<TestPerfDataProvidedEvent>(OnPerfDataProvided);
            EventRouter.SubscribeTo<HotSpotsDataProvidedEvent>(OnHotSpotsDataProvided);
            EventRouter.SubscribeTo<EngineEnabledEvent>(OnEngineEnabled);
            // Engine state updates are subscribed with extra arguments, unlike the plain
            // subscriptions around it.
            EventRouter.SubscribeTo<EngineStateUpdatedEvent>(OnEngineStateUpdated, EventSubscriptionThread.Normal,
                null, 200);
            // Both hot spot visibility settings are routed by setting id to the same handler,
            // which forces a redraw of the active tab.
            EventRouter.SubscribeTo<SettingValueChangedEvent>(OnSharedHotspotComponentExclusionChanged,
                EventSubscriptionThread.Normal, ServiceLocator.Get<ClientSettings>().HotSpotsTreeShowExcludedComponents.Id);
            EventRouter.SubscribeTo<SettingValueChangedEvent>(OnSharedHotspotComponentExclusionChanged,
                EventSubscriptionThread.Normal, ServiceLocator.Get<ClientSettings>().HotSpotsTreeShowTestProjects.Id);
            EventRouter.SubscribeTo<HotSpotsToggleLineInclusionEvent>(OnHotSpotsToggleLineInclusionEvent);
            EventRouter.SubscribeTo<UiScalingChangedEvent>(OnUiScalingChangedEvent);
        }

        /// <summary>
        /// InvokeOnUI runs the action at once on the calling thread and logs any exception, so
        /// scaling errors never reach the event router.
        /// </summary>
        private void OnUiScalingChangedEvent(UiScalingChangedEvent e) => InvokeOnUI(AdjustScaling);

        public void AdjustLineExclusions() => InvokeOnUI(ToggleIncludeExcludeCurrentlyFocusedLine);

        /// <summary>
        /// Removes this row's id and every descendant's id from the list. Used when the focused row
        /// is already excluded, so the whole selection gets included again. List.Remove removes
        /// only the first occurrence of each id.
        /// </summary>
        private void AdjustExclusions(HotSpotsTestWindowTreeRow row, List<string> currentExclusions)
        {
            currentExclusions.Remove(row.Id);
            row.ChildRows.Do(c => AdjustExclusions((HotSpotsTestWindowTreeRow)c, currentExclusions));
        }

        /// <summary>
        /// Adds this row's id and every descendant's id to the list. Example: row A with children B
        /// and C and an empty list gives [A, B, C].
        /// </summary>
        private void AdjustGraphExclusions(HotSpotsTestWindowTreeRow row, List<string> currentExclusions)
        {
            currentExclusions.Add(row.Id);
            row.ChildRows.Do(c => AdjustGraphExclusions((HotSpotsTestWindowTreeRow)c, currentExclusions));
        }

        /// <summary>
        /// Skipped while the window is closed, so a reopened window shows stale counts until the
        /// next update. Counts map to the five pie sections by index.
        /// </summary>
        private void OnEngineStateUpdated(EngineStateUpdatedEvent obj)
        {
            if (!IsOpen)
            {
                return;
            }

            var counts = obj.StateSummary.TestCounts;

            pieSections[0].Value = counts.CountOfTestsCurrentlyFailing;
            pieSections[1].Value = counts.CountOfTestsRecentlyFailing;
            pieSections[2].Value = counts.CountOfTestsNotRun;
            pieSections[3].Value = counts.CountOfTestsCurrentlyPassing;
            pieSections[4].Value = counts.CountOfTestsRecentlyPassing;

            pieGraph.RefreshData();
        }

        /// <summary>
        /// Restores all three trees' layout and sort order from settings. A null layout leaves the
        /// designer layout in place. The perf and hot spot caches are reset to MinValue, so data
        /// arriving next is always rebound. The filter event is queued as a core action rather than
        /// published here.
        /// </summary>
        protected override void ApplySettings()
        {
            var clientSettings = ServiceLocator.Get<ClientSettings>();

            var testsTreeLayout = clientSettings.TestsWindowTreeLayout.Get();
            if (testsTreeLayout != null)
            {
                Tree.SetTreeLayoutData(testsTreeLayout);
            }

            Tree.SetTreeSortOrder(clientSettings.TestsWindowTreeSortOrder.Get());

            var executionStepsTreeLayout = clientSettings.TestsWindowExecutionStepsTreeLayout.Get();
            if (executionStepsTreeLayout != null)
            {
                tree.SetTreeLayoutData(executionStepsTreeLayout);
            }

            tree.SetTreeSortOrder(clientSettings.TestsWindowExecutionStepsTreeSortOrder.Get());

            var hotSpotsTestsTreeLayout = clientSettings.HotSpotsTestsWindowTreeLayout.Get();
            if (hotSpotsTestsTreeLayout != null)
            {
                testWindowHotspotsTree.SetTreeLayoutData(hotSpotsTestsTreeLayout);
            }

            testWindowHotspotsTree.SetTreeSortOrder(clientSettings.HotSpotsTestsWindowTreeSortOrder.Get());

            var menuOptions = clientSettings.TestsWindowMenuOptions.Get();
            if (menuOptions != null)
            {
                SelectOptionsFromSettings(menuOptions);
            }

            // Ties the splitter position to the stored setting and calls AdjustScaling whenever
            // the splitter moves, so the child controls are laid out again.
            new SplitterDistanceStorage(mainSplitter, clientSettings.TestsWindowSplitterDistance, 50)
                {
                    OnMoveAction = AdjustScaling
                };

            lastTestRunPerfRead = DateTime.MinValue;
            lastTestRunUsedToFilterPerfTree = DateTime.MinValue;

            _menuOptions.ApplySettings();
            _hotspotsMenuOptions.ApplySettings();

            QueuedActionHandler.QueueCoreAction(FireFiltersChanged);
        }

        /// <summary>
        /// Both menu option sets read the same dictionary. Filters are republished because a
        /// restored selection can change the active filters.
        /// </summary>
        private void SelectOptionsFromSettings(IDictionary<string, bool> menuOptions)
        {
            _menuOptions.SelectOptionsFromSettings(menuOptions);
            _hotspotsMenuOptions.SelectOptionsFromSettings(menuOptions);
            FireFiltersChanged();
        }

        /// <summary>
        /// Stores only the main menu's selection state; the hot spot menu options are read from the
        /// same setting in SelectOptionsFromSettings.
        /// </summary>
        public void AfterToolMenuOptionSelected() =>
            SetUserSetting(ServiceLocator.Get<ClientSettings>().TestsWindowMenuOptions, _menuOptions.GetSelectionState());

        public Control GetControl() => this;

        /// <summary>
        /// Queued onto the UI action queue, so the window is shown later rather than during the
        /// call.
        /// </summary>
        public static void ShowAndFocus() =>
            QueuedActionHandler.QueueUIAction(() => ServiceLocator.Get<TestsWindow>().Show(Common.Utilities.UIFocusBehaviour.AlwaysSee));

        /// <summary>
        /// Only records the test; focus happens on the next TestTreeUpdatedEvent, when
        /// OnTestTreeUpdated retries it.
        /// </summary>
        public static void FocusOnTest(TestName test) => ServiceLocator.Get<TestsWindow>().lastTestToRead = test;

        /// <summary>
        /// Runs once the base window is ready. The tree update subscription is made here, not in
        /// the constructor, so no tree binding happens before the menus, colours and empty bindings
        /// are set up.
        /// </summary>
        protected override void Initialise()
        {
            base.Initialise();

            ErrorHandler.DoWithErrorHandling(() =>
                {
                    ServiceLocator.Get<IContextualCommandController>();
                    EventRouter.SubscribeTo<TestTreeUpdatedEvent>(OnTestTreeUpdated);

                    ServiceLocator.Get<LoadingJellybean>().Initialise(Tree);

                    _menuOptions.CreateMenuOptions(this);
                    _hotspotsMenuOptions.CreateMenuOptions();

                    OnUIColorsChanged();
                    AdjustTabScaling();

                    // Each tree gets an empty row collection of its row type, so columns exist
                    // before any data arrives.
                    Tree.BindToRows(new TreeGridRowCollection(), typeof(TestTreeRow));
                    tree.BindToRows(new TreeGridRowCollection(), typeof(TestPerfDataRow));
                    testWindowHotspotsTree.BindToRows(new TreeGridRowCollection(),
                                                      typeof(HotSpotsTestWindowTreeRow));

                    // Each hot spot column present after the bind gets the faded text format
                    // handler.
                    foreach (var column in testWindowHotspotsTree.Columns)
                    {
                        column.GetCustomTextFormat += HotspotsTreeColumn_GetCustomTextFormat;
                    }

                    AdjustScaling();
                }, null);
        }

        /// <summary>
        /// Returns the faded format when a hot spot row is excluded from aggregation, out of date
        /// or updating. Returns null for all other rows. The cast assumes every row in that tree is
        /// a HotSpotsTestWindowTreeRow.
        /// </summary>
        private TreeGridTextFormat HotspotsTreeColumn_GetCustomTextFormat(TreeGridRow row) =>
            row switch
                {
                    _ when ((HotSpotsTestWindowTreeRow) row).IsExcludedFromAggregation || ((HotSpotsTestWindowTreeRow) row).IsOutOfDate || ((HotSpotsTestWindowTreeRow) row).IsUpdating =>
                        new TreeGridTextFormat { TextBrush = _outOfDateExcludedTextBrush },
                    _ => null
                };

        /// <summary>
        /// Scales the fixed tab header size by ScalingFactor, e.g. 1.5 gives 187 by 27 from 125 by
        /// 18. Both tab pages then fill the tab control below the headers.
        /// </summary>
        private void AdjustTabScaling()
        {
            traceTabControl.ItemSize = new Size((int) (125 * ScalingFactor), (int) (18 * ScalingFactor));
            tracePerfTab.Height = tracePageTab.Height = traceTabControl.Height - tracePageTab.Top;

            tree.Top = testExecutionProfileToolstrip.Height;
            tree.Height = tracePerfTab.Height - testExecutionProfileToolstrip.Height;

            traceOutputControl.Top = 2;
            traceOutputControl.Left = 0;
            traceOutputControl.Width = traceOutputControl.Parent.Width;
            traceOutputControl.Height = traceOutputControl.Parent.Height;
        }

        /// <summary>
        /// Stacks toolbar, status label, pie bar and test tree down the top pane. At ScalingFactor
        /// 1.5 the label is 30 high and the bar 3. The tree starts one scaled pixel above the bar's
        /// bottom, and its height is the pane minus the three controls above. The perf and hot spot
        /// tabs each place their toolstrip at the top and fill the rest with the tree.
        /// </summary>
        private void AdjustScaling()
        {
            notRunTestsLabel.Width = Width;
            notRunTestsLabel.Height = (int) (20 * ScalingFactor);
            notRunTestsLabel.Top = toolStrip1.Height;

            pieGraph.Width = Width;
            pieGraph.Height = (int) (2 * ScalingFactor);
            pieGraph.Top = notRunTestsLabel.Bottom;

            Tree.Top = pieGraph.Bottom - (int) ScalingFactor;
            Tree.Height = Tree.Parent.Height - notRunTestsLabel.Height - toolStrip1.Height - pieGraph.Height;
            Tree.Width = Tree.Parent.Width;

            traceTabControl.FillToParent(0);

            testExecutionProfileToolstrip.Left = 0;
            testExecutionProfileToolstrip.Top = 0;
            testExecutionProfileToolstrip.Width = tracePerfTab.Width;

            tree.Left = 0;
            tree.Top = testExecutionProfileToolstrip.Height;
            tree.Width = tracePerfTab.Width;
            tree.Height = tree.Parent.Height - testExecutionProfileToolstrip.Height;

            hotspotsToolstrip.Left = 0;
            hotspotsToolstrip.Top = 0;
            hotspotsToolstrip.Width = testWindowHotspotsTab.Width;

            testWindowHotspotsTree.Left = 0;
            testWindowHotspotsTree.Top = hotspotsToolstrip.Bottom;
            testWindowHotspotsTree.Width = testWindowHotspotsTab.Width;
            testWindowHotspotsTree.Height = testWindowHotspotsTree.Parent.Height - hotspotsToolstrip.Height;
        }

        /// <summary>
        /// Requires a prior tree update: lastTestTree is null until then. Returns only TestRow
        /// entries, across every row in AllRows.
        /// </summary>
        public IList<TestName> GetVisibleTests() =>
            lastTestTree.AllRows.Where(r => r is TestRow)
                .Cast<TestRow>()
                .Select(r => r.Test.TestName)
                .ToList();

        /// <summary>
        /// Colours come from ColorCoordinator as lightweight colours and are converted through ARGB
        /// for WinForms. The two perf text formats and the faded hot spot brush are rebuilt here,
        /// so they always follow the theme.
        /// </summary>
        private void OnUIColorsChanged()
        {
            var colorCoordinator = ServiceLocator.Get<ColorCoordinator>();
            var foreColor = colorCoordinator.CurrentForegroundColor;
            var backColor = colorCoordinator.CurrentBackgroundColor;

            BackColor = Color.FromArgb(backColor.ToArgb());
            ForeColor = Color.FromArgb(foreColor.ToArgb());

            var grayForeColor = Color.FromArgb(colorCoordinator.CurrentSecondaryForegroundColor.ToArgb());
            var backgroundGrayColor = Color.FromArgb(colorCoordinator.CurrentSecondaryForegroundColor
                .Tint(colorCoordinator.CurrentSecondaryBackgroundColor, 31).ToArgb());

            significantTextFormat = new TreeGridTextFormat
                {
                    TextBrush = new SolidBrush(grayForeColor)
                };

            notSignificantTextFormat = new TreeGridTextFormat
                {
                    TextBrush = new SolidBrush(backgroundGrayColor)
                };

            Tree.SetColors(foreColor, backColor);
            traceOutputControl.SetColors(foreColor, backColor);
            tree.SetColors(foreColor, backColor);
            testWindowHotspotsTree.SetColors(foreColor, backColor);

            mainSplitter.BackColor = pieGraph.BackColor = Color.FromArgb(backColor.Tint(foreColor, 10).ToArgb());
            mainSplitter.Panel1.BackColor = mainSplitter.Panel2.BackColor = notRunTestsLabel.BackColor = BackColor;
            mainSplitter.Panel1.ForeColor = mainSplitter.Panel2.ForeColor = hotspotsToolstrip.ForeColor = toolStrip1.ForeColor = notRunTestsLabel.ForeColor = ForeColor;

            toolStrip1.BindColors(foreColor, backColor);
            testExecutionProfileToolstrip.BindColors(foreColor, backColor);
            hotspotsToolstrip.BindColors(foreColor, backColor);

            foreach (TabPage tabPage in traceTabControl.TabPages)
            {
                tabPage.ForeColor = ForeColor;
                tabPage.BackColor = BackColor;
            }

            traceTabControl.SetColors(foreColor, backColor);

            _menuOptions.RefreshMenuItemVisibleState();
            _hotspotsMenuOptions.RefreshMenuItemVisibleState();
            _outOfDateExcludedTextBrush = new SolidBrush(Color.FromArgb(foreColor.Tint(backColor, 50).ToArgb()));
        }

        /// <summary>
        /// Status label text comes straight from the event; its background is the window colour
        /// tinted toward the event colour.
        /// </summary>
        private void OnEngineMessageChanged(EngineStateNotificationEvent e)
        {
            notRunTestsLabel.Text = e.Message;
            notRunTestsLabel.BackColor =
                Color.FromArgb(new LightweightColor(BackColor.ToArgb()).Tint(e.Color, 10).ToArgb());
        }

        /// <summary>
        /// The flag is set around the rebind, so focus moves during binding do not trigger perf or
        /// hot spot requests for a half-built tree.
        /// </summary>
        private void OnTestTreeUpdated(TestTreeUpdatedEvent evt)
        {
            InvokeOnUI(() =>
                {
                    ignorePerfChange = true;
                    lastTestTree = evt.Rows;
                    Tree.BindToRows(lastTestTree, typeof(TestTreeRow));
                    ignorePerfChange = false;

                    // Retries the focus request saved by ChangeFocus or FocusOnTest. If the test
                    // named is still absent from the new tree, the request stays pending for the
                    // next tree update; once applied, the request is cleared.
                    if (AttemptFocusOnTest(lastTestToRead))
                    {
                        lastTestToRead = null;
                    }
                });
        }

        /// <summary>
        /// Ignored while the window is closed; the name is not stored in that case. If the test is
        /// not yet in the tree, the name is kept and retried on the next tree update.
        /// </summary>
        private void ChangeFocus(TestName testName)
        {
            if (!IsOpen)
            {
                return;
            }

            if (!AttemptFocusOnTest(testName))
            {
                lastTestToRead = testName;
            }
        }

        private bool AttemptFocusOnTest(TestName testName)
        {
            // Matches on TestAssociatedRow rather than TestRow, so any row tied to the test may
            // take focus. The first match in AllRows wins. Before the first TestTreeUpdatedEvent
            // lastTestTree is null, and no row can take focus yet.
            if (lastTestTree == null)
            {
                return false;
            }

            var testRow = lastTestTree.AllRows.OfType<TestAssociatedRow>().FirstOrDefault(p => p.Test.TestName == testName);
            if (testRow == null)
            {
                return false;
            }

            Tree.SetFocusedRow(testRow);
            return true;
        }

        /// <summary>
        /// Focuses the deepest first-child row under the first expanded row. Returns at once when
        /// no rows are expanded.
        /// </summary>
        private void ExpandSelectedRow()
        {
            if (lastTestTree.ExpandedRows.Count == 0)
            {
                return;
            }

            var deepestRowInExpandedSet = FindDeepestIndex(lastTestTree.ExpandedRows[0]);

            Tree.SetFocusedRow(deepestRowInExpandedSet);
        }

        /// <summary>
        /// Follows ChildRows[0] down until reaching a row with no children, e.g. A → A1 → A1a
        /// returns A1a.
        /// </summary>
        private TreeGridRow FindDeepestIndex(TreeGridRow row)
        {
            while (true)
            {
                if (row.ChildRows.Count == 0)
                {
                    return row;
                }

                row = row.ChildRows[0];
            }
        }

        /// <summary>
        /// Shift+F10 opens the test context menu for the selection. All other keys go to the base
        /// handling.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData != (Keys.F10 | Keys.Shift))
            {
                return base.ProcessCmdKey(ref msg, keyData);
            }

            InvokeOnUI(ShowContextMenu);
            return true;
        }

        private void OnTreeMouseUp(object o, MouseEventArgs mouseEventArgs)
        {
            InvokeOnUI(() =>
                {
                    if (mouseEventArgs.Button == MouseButtons.Right)
                    {
                        ShowContextMenu();
                    }
                });
        }

        /// <summary>
        /// The command context is built from every selected row, with the Various adjective applied
        /// for wording.
        /// </summary>
        private void ShowContextMenu()
        {
            var contextForNodes = TestTreeRow.GetCommandContextForNodes(GetSelectedTreeRows())
                .WithAdjective(RephrasingAdjectives.Various);

            ContextMenuHelper.OpenContextMenu(contextForNodes, ScalingFactor);
        }

        private IEnumerable<TestTreeRow> GetSelectedTreeRows() => Tree.GetSelection().Cast<TestTreeRow>();

        /// <summary>
        /// Dispatches by selected tab: perf and hot spot tabs request data asynchronously, while
        /// the trace tab draws at once. forceContentDraw bypasses the perf and hot spot caches and
        /// shows their trees again.
        /// </summary>
        private void DrawTreeContent(bool forceContentDraw)
        {
            if (ignorePerfChange)
            {
                return;
            }

            var testTreeRow = (TestTreeRow) Tree.FocusedRow;
            if (traceTabControl.SelectedTab == tracePerfTab)
            {
                RefreshPerfTab(testTreeRow, forceContentDraw);
            }
            else
            {
                if (traceTabControl.SelectedTab == testWindowHotspotsTab)
                {
                    RefreshHotspotsTab(testTreeRow, forceContentDraw);
                }
                else
                {
                    if (traceTabControl.SelectedTab == tracePageTab)
                    {
                        RefreshTraceTab(testTreeRow);
                    }
                }
            }
        }

        /// <summary>
        /// Position is reset on each call so the text fills its tab. Output that is identical to,
        /// or has context matching, the last drawn output is skipped to avoid redrawing.
        /// </summary>
        private void RefreshTraceTab(TestTreeRow testTreeRow)
        {
            traceOutputControl.Top = 2;
            traceOutputControl.Left = 0;
            traceOutputControl.Width = traceOutputControl.Parent.Width;
            traceOutputControl.Height = traceOutputControl.Parent.Height;


            if (testTreeRow == null)
            {
                traceOutputControl.SetContent(string.Empty, new List<Hyperlink>());
                lastOutput = null;
                return;
            }

            traceOutputControl.IsFaded = testTreeRow.IsOutOfDate;

            var output = testTreeRow.GetTraceOutput();

            if (lastOutput != null && output.IsIdenticalTo(lastOutput))
            {
                return;
            }

            if (lastOutput != null && output.TraceOutputText.HasContextMatching(lastOutput.TraceOutputText))
            {
                return;
            }

            lastOutput = output;
            var content = output.TraceOutputText.GetLinkedContent();
            traceOutputControl.SetContent(content.Text, content.Hyperlinks);
        }

        /// <summary>
        /// Rows not tied to a test hide the perf tree. Without force, a matching run start time and
        /// test name means the data is already bound, so no request is sent. The reply arrives in
        /// OnPerfDataProvided.
        /// </summary>
        private void RefreshPerfTab(TestTreeRow testTreeRow, bool forceContentDraw)
        {
            if (testTreeRow is null || testTreeRow is not TestAssociatedRow)
            {
                tree.Visible = false;
                return;
            }

            if (forceContentDraw)
            {
                tree.Visible = true;
            }
            else
            {
                var testAssociated = (TestAssociatedRow) testTreeRow;
                if (testTreeRow.PerfDataStartTime == lastTestRunPerfRead &&
                    testAssociated.Test.TestName == lastPerfTestRead)
                {
                    return;
                }
            }

            EventRouter.Publish(
                new TestPerfDataRequestedEvent(((TestAssociatedRow) testTreeRow).Test.TestName));
        }

        /// <summary>
        /// Rows without a test hide the hot spot tree. On a cache hit, only an out-of-date row
        /// clears exclusions. Otherwise exclusions are cleared and new data requested. A row whose
        /// LastRun is null never equals the cached DateTime value, so it re-requests every time.
        /// </summary>
        private void RefreshHotspotsTab(TestTreeRow testTreeRow, bool forceContentDraw)
        {
            if (testTreeRow is null || testTreeRow is not TestAssociatedRow)
            {
                testWindowHotspotsTree.Visible = false;
                return;
            }

            if (forceContentDraw)
            {
                testWindowHotspotsTree.Visible = true;
            }
            else
            {
                var testAssociated = (TestAssociatedRow) testTreeRow;
                if (testTreeRow.LastRun == lastTestRunUsedToFilterPerfTree &&
                    testAssociated.Test.TestName == lastTestUsedToFilterPerfTree)
                {
                    if (testAssociated.IsOutOfDate)
                    {
                        ResetHotSpotsExclusions();
                    }

                    return;
                }
            }

            ResetHotSpotsExclusions();
            EventRouter.Publish(
                new HotSpotsDataRequestedEvent(((TestAssociatedRow) testTreeRow).Test.TestName));
        }

        /// <summary>
        /// Does nothing before the first hot spot reply. Otherwise it clears exclusions on every
        /// cached row and rebinds so the tree repaints.
        /// </summary>
        private void ResetHotSpotsExclusions()
        {
            if (lastAggregatedExclusionGraph != null)
            {
                lastAggregatedExclusionGraph.AllRows.Cast<HotSpotsTestWindowTreeRow>().Do(i => i.ClearExclusions());
                testWindowHotspotsTree.BindToRows(lastAggregatedExclusionGraph, typeof(HotSpotsTestWindowTreeRow));
            }
        }

        /// <summary>
        /// Applies a reply only if the focused row is still the requested test and the hot spots
        /// tab is still selected; otherwise the reply is dropped. Scrolling to the top happens only
        /// when the test differs from the last one bound. A null LastRun is cached as
        /// DateTime.MinValue.
        /// </summary>
        private void OnHotSpotsDataProvided(HotSpotsDataProvidedEvent obj)
        {
            var testTreeRow = (TestTreeRow) Tree.FocusedRow;
            if (testTreeRow is null || testTreeRow is not TestAssociatedRow)
            {
                return;
            }

            if (traceTabControl.SelectedTab != testWindowHotspotsTab)
            {
                return;
            }

            var testAssociated = (TestAssociatedRow) testTreeRow;
            var test = testAssociated.Test;
            if (test.TestName != obj.TestName)
            {
                return;
            }

            if (lastTestUsedToFilterPerfTree != obj.TestName)
            {
                testWindowHotspotsTree.ScrollToTop();
            }

            lastTestRunUsedToFilterPerfTree = testTreeRow.LastRun ?? DateTime.MinValue;
            lastTestUsedToFilterPerfTree = obj.TestName;

            testWindowHotspotsTree.EnsureBindingExists(typeof(HotSpotsTestWindowTreeRow));

            lastAggregatedExclusionGraph = obj.HotSpotsData;

            if (testAssociated.IsOutOfDate)
            {
                lastAggregatedExclusionGraph.AllRows.Cast<HotSpotsTestWindowTreeRow>().Do(i => i.ClearExclusions());
            }

            testWindowHotspotsTree.BindToRows(lastAggregatedExclusionGraph, typeof(HotSpotsTestWindowTreeRow));
            testWindowHotspotsTree.Visible = true;

            UpdateIncludeExcludeSingleLineMenuCheckedState();
        }

        /// <summary>
        /// Same guards as the hot spot reply. A reply is also dropped when its run start and test
        /// already match the cache, since those rows are bound. The custom text format is attached
        /// to each column before binding.
        /// </summary>
        private void OnPerfDataProvided(TestPerfDataProvidedEvent obj)
        {
            var testTreeRow = (TestTreeRow) Tree.FocusedRow;
            if (testTreeRow is null || testTreeRow is not TestAssociatedRow)
            {
                return;
            }

            if (traceTabControl.SelectedTab != tracePerfTab)
            {
                return;
            }

            var testAssociated = (TestAssociatedRow) testTreeRow;
            if (testAssociated.Test.TestName != obj.Test)
            {
                return;
            }

            if (testTreeRow.PerfDataStartTime == lastTestRunPerfRead &&
                testAssociated.Test.TestName == lastPerfTestRead)
            {
                return;
            }

            lastTestRunPerfRead = testTreeRow.PerfDataStartTime;
            lastPerfTestRead = obj.Test;

            tree.EnsureBindingExists(typeof(TestPerfDataRow));
            foreach (var column in tree.Columns)
            {
                column.GetCustomTextFormat += PerfTreeColumn_GetCustomTextFormat;
            }

            tree.ClearExpansionOverrides();

            tree.BindToRows(obj.Rows, typeof(TestPerfDataRow));
            tree.Visible = true;
        }

        /// <summary>
        /// Perf rows with Significance below 15 use the dimmer format; all others use the brighter
        /// one. The cast assumes only TestPerfDataRow rows.
        /// </summary>
        private TreeGridTextFormat PerfTreeColumn_GetCustomTextFormat(TreeGridRow row) =>
            ((TestPerfDataRow) row).Significance < 15 ? notSignificantTextFormat : significantTextFormat;

        /// <summary>
        /// Switching tabs lays out controls again, then forces a draw so the newly shown tab is
        /// filled even when its cache matches.
        /// </summary>
        private void TraceTabControl_SelectedIndexChanged(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
                {
                    AdjustScaling();
                    DrawTreeContent(forceContentDraw: true);
                });
        }

        /// <summary>
        /// Resets the search box to its reference text and publishes an empty search, unless it
        /// already shows that text or has focus. So adding or removing a filter clears a typed
        /// search only when the user is not typing.
        /// </summary>
        private void RefocusFilter()
        {
            if (_menuOptions.SearchMenuOptionText != Constants.SearchByNameReference && !_menuOptions.SearchMenuOptionHasFocus)
            {
                _menuOptions.SearchMenuOptionText = Constants.SearchByNameReference;
                EventRouter.Publish(new TestsWindowSearchTextChangedEvent(string.Empty));
            }
        }

        /// <summary>
        /// Duplicates are allowed; Remove takes out one occurrence per call.
        /// </summary>
        public void AddDataFilter(TestTreeUIFilter filter)
        {
            RefocusFilter();

            filters.Add(filter);
            FireFiltersChanged();
        }

        public void RemoveDataFilter(TestTreeUIFilter filter)
        {
            RefocusFilter();

            filters.Remove(filter);
            FireFiltersChanged();
        }

        private void FireFiltersChanged() =>
            EventRouter.Publish(new TestTreeFiltersChangedEvent(filters.ToArray()));

        /// <summary>
        /// Runs the action directly on the calling thread. Exceptions are logged through
        /// IErrorHandler and never rethrown.
        /// </summary>
        private static void InvokeOnUI(Action action)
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


        public override string Caption => Constants.ToolWindowCaption;

        /// <summary>
        /// True maps to a vertical splitter (side-by-side panes), false to horizontal (stacked).
        /// </summary>
        public bool SplitPanesVertically
        {
            get => mainSplitter.Orientation == Orientation.Vertical;
            set => mainSplitter.Orientation = value ? Orientation.Vertical : Orientation.Horizontal;
        }

        /// <summary>
        /// Only leaf rows act on double-click; rows with children are left alone. Also reached from
        /// Enter in Tree_KeyPress, with null event args.
        /// </summary>
        private void Tree_DoubleClick(object sender, EventArgs e)
        {
            InvokeOnUI(() =>
                {
                    var testTreeRow = (TestTreeRow) Tree.FocusedRow;
                    if (testTreeRow != null && testTreeRow.ChildRows.Count == 0)
                    {
                        testTreeRow.DoubleClick();
                    }
                });
        }

        private void Tree_FocusedRowChanged(object sender, EventArgs e)
        {
            InvokeOnUI(() =>
                {
                    DrawTreeContent(forceContentDraw: true);
                    _menuOptions.ReactToSelectedNodes(GetSelectedTreeRows());
                });
        }

        /// <summary>
        /// Empties the main tree and sets the pie bar to a single section: index 4 at 100 and the
        /// rest at 0.
        /// </summary>
        protected override void ClearData() => InvokeOnUI(ResetTreeContent);

        private void buttonExpandAll_Click(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() => tree.ExpandAll());
        }

        private void buttonCollapseAll_Click(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() => tree.CollapseAll());
        }

        /// <summary>
        /// These toolbar exports pass the execution steps tree; the public export methods fall back
        /// to the main tree when given null.
        /// </summary>
        private void exportToTextMenuItem_Click(object sender, EventArgs e) =>
            ErrorHandler.DoWithErrorHandling(() => ExportToText(tree));

        private void exportToCsvMenuItem_Click(object sender, EventArgs e) =>
            ErrorHandler.DoWithErrorHandling(() => ExportToCsv(tree));

        /// <summary>
        /// Enter acts as a double-click. Other characters whose byte value is 40 to 172 start a
        /// search with that character, e.g. 'a' (97). The byte cast keeps only the low byte, so a
        /// character above 255 is tested by its value modulo 256.
        /// </summary>
        private void Tree_KeyPress(object sender, KeyPressEventArgs e)
        {
            InvokeOnUI(() =>
                {
                    if (e.KeyChar == '\r')
                    {
                        Tree_DoubleClick(sender, null);
                        e.Handled = true;
                    }
                    else if ((byte) (e.KeyChar) > 39 && (byte) (e.KeyChar) <= 172)
                    {
                        _menuOptions.EnterSearch(e.KeyChar);
                        e.Handled = true;
                    }
                });
        }

        private void Tree_LayoutUpdated(object sender, EventArgs e) =>
            ErrorHandler.DoWithErrorHandling(() =>
                SetUserSetting(ServiceLocator.Get<ClientSettings>().TestsWindowTreeLayout, Tree.GetTreeLayoutData()));

        private void Tree_SortOrderChanged(object sender, EventArgs e) =>
            ErrorHandler.DoWithErrorHandling(() =>
                SetUserSetting(ServiceLocator.Get<ClientSettings>().TestsWindowTreeSortOrder, Tree.GetTreeSortOrder()));

        private void Executions_LayoutUpdated(object sender, EventArgs e) =>
            ErrorHandler.DoWithErrorHandling(() =>
                SetUserSetting(
                    ServiceLocator.Get<ClientSettings>().TestsWindowExecutionStepsTreeLayout,
                    tree.GetTreeLayoutData()));

        /// <summary>
        /// Resetting the run start cache makes the next perf reply rebind under the new sort. No
        /// redraw is triggered here.
        /// </summary>
        private void PerfSortOrderChanged(object sender, EventArgs e) =>
            ErrorHandler.DoWithErrorHandling(() =>
                {
                    lastTestRunPerfRead = DateTime.MinValue;
                    SetUserSetting(
                        ServiceLocator.Get<ClientSettings>().TestsWindowExecutionStepsTreeSortOrder,
                        tree.GetTreeSortOrder());
                });

        private void testWindowHotspotsTree_FocusedRowChanged(object sender, EventArgs e) =>
            ErrorHandler.DoWithErrorHandling(UpdateIncludeExcludeSingleLineMenuCheckedState);

        private void testWindowHotspotsTree_LayoutUpdated(object sender, EventArgs e) =>
            ErrorHandler.DoWithErrorHandling(() =>
                SetUserSetting(
                    ServiceLocator.Get<ClientSettings>().HotSpotsTestsWindowTreeLayout,
                    testWindowHotspotsTree.GetTreeLayoutData()));

        /// <summary>
        /// Resets the hot spot cache and forces a draw, so data is requested again and bound under
        /// the new sort order.
        /// </summary>
        private void testWindowHotspotsTree_SortOrderChanged(object sender, EventArgs e) =>
            ErrorHandler.DoWithErrorHandling(() =>
                {
                    lastTestRunUsedToFilterPerfTree = DateTime.MinValue;
                    SetUserSetting(
                        ServiceLocator.Get<ClientSettings>().HotSpotsTestsWindowTreeSortOrder,
                        testWindowHotspotsTree.GetTreeSortOrder());
                    DrawTreeContent(forceContentDraw: true);
                });

        /// <summary>
        /// Publishes a jump to the focused hot spot row's source line; the trailing 1 is passed as
        /// given.
        /// </summary>
        private void testWindowHotspotsTree_DoubleClick(object sender, EventArgs e) =>
            ErrorHandler.DoWithErrorHandling(() =>
                {
                    var hotSpotTreeRow = (HotSpotsTestWindowTreeRow) testWindowHotspotsTree.FocusedRow;
                    if (hotSpotTreeRow != null)
                    {
                        EventRouter.Publish(new JumpToDocumentLineRequestedEvent(hotSpotTreeRow.Source, hotSpotTreeRow.LineIndex, 1));
                    }
                });

        /// <summary>
        /// Shares one SaveFileDialog with the other exports, so extension and filter are set on
        /// every call. Cancelling the dialog or a locked file ends the export with no file written.
        /// </summary>
        public void ExportToCsv(TreeGrid treeGrid = null)
        {
            exportFileDialog.DefaultExt = "csv";
            exportFileDialog.Filter = "Comma Separated Values Document (*.csv)|*.csv";
            if (exportFileDialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            var file = FilePath.FromAbsolutePath(exportFileDialog.FileName);
            if (!ValidateFileHasWriteAccess(file))
            {
                return;
            }

            (treeGrid ?? Tree).ExportContentsToCsvFile(file);
        }

        public void ExportToText(TreeGrid treeGrid = null)
        {
            exportFileDialog.DefaultExt = "txt";
            exportFileDialog.Filter = "Text Documents (*.txt)|*.txt";
            if (exportFileDialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            var file = FilePath.FromAbsolutePath(exportFileDialog.FileName);
            if (!ValidateFileHasWriteAccess(file))
            {
                return;
            }

            (treeGrid ?? Tree).ExportContentsToTextFile(file);
        }

        /// <summary>
        /// Shows an error box and returns false when the chosen file is locked without write
        /// access; callers then stop.
        /// </summary>
        private bool ValidateFileHasWriteAccess(FilePath file)
        {
            if (file.IsLockedWithNoWriteAccess())
            {
                MessageBox.Show("File locked by another process.", "Export Failed", MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same dialog and lock check as ExportToCsv, always on the hot spot tree.
        /// </summary>
        public void ExportHotSpotsToCsvFile()
        {
            exportFileDialog.DefaultExt = "csv";
            exportFileDialog.Filter = "Comma Separated Values Document (*.csv)|*.csv";
            if (exportFileDialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            var file = FilePath.FromAbsolutePath(exportFileDialog.FileName);
            if (!ValidateFileHasWriteAccess(file))
            {
                return;
            }

            testWindowHotspotsTree.ExportContentsToCsvFile(file);
        }

        public void ExportHotSpotsToTextFile()
        {
            exportFileDialog.DefaultExt = "txt";
            exportFileDialog.Filter = "Text Documents (*.txt)|*.txt";
            if (exportFileDialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            var file = FilePath.FromAbsolutePath(exportFileDialog.FileName);
            if (!ValidateFileHasWriteAccess(file))
            {
                return;
            }

            testWindowHotspotsTree.ExportContentsToTextFile(file);
        }

        private void TestsWindow_Layout(object sender, LayoutEventArgs e) =>
            ErrorHandler.DoWithErrorHandling(AdjustScaling);

        private void TestsWindow_Resize(object sender, EventArgs e) =>
            ErrorHandler.DoWithErrorHandling(AdjustScaling);

        /// <summary>
        /// When the main tree has no focused row, the menu check is left unchanged. Otherwise the
        /// check is true only when the focused hot spot row exists and is excluded from
        /// aggregation.
        /// </summary>
        private void UpdateIncludeExcludeSingleLineMenuCheckedState()
        {
            if (Tree.FocusedRow == null)
            {
                return;
            }

            var includeLineInAggregationMenuOption = ServiceLocator.Get<HotSpotsTestsWindowExcludeLineItemMenuOption>();
            var hotSpotTreeRow = (HotSpotsTestWindowTreeRow) testWindowHotspotsTree.FocusedRow;
            if (hotSpotTreeRow is not null)
            {
                if (hotSpotTreeRow.IsExcludedFromAggregation)
                {
                    includeLineInAggregationMenuOption.IsChecked = true;
                    return;
                }
            }

            includeLineInAggregationMenuOption.IsChecked = false;
        }

        private void OnSharedHotspotComponentExclusionChanged(SettingValueChangedEvent obj) =>
            DrawTreeContent(forceContentDraw: true);

        private void OnHotSpotsToggleLineInclusionEvent(HotSpotsToggleLineInclusionEvent obj) =>
            DrawTreeContent(forceContentDraw: true);

        /// <summary>
        /// The focused hot spot row decides the direction: if its id is already excluded, every
        /// selected row and its descendants are included, otherwise all are excluded. The list is
        /// written to the target chosen by the share setting, and the other target is set to null,
        /// so only one copy holds exclusions.
        /// </summary>
        private void ToggleIncludeExcludeCurrentlyFocusedLine()
        {
            var selectedNodes = testWindowHotspotsTree.GetSelection().Cast<HotSpotsTestWindowTreeRow>().ToArray();
            if (selectedNodes.Length == 0)
            {
                return;
            }

            var clientSettings = ServiceLocator.Get<ClientSettings>();
            var nonComponentSetting = clientSettings.HotSpotsLineExclusionList;
            var currentExclusions = nonComponentSetting.Get().ToList();
            
            var focusedRow = (HotSpotsTestWindowTreeRow) testWindowHotspotsTree.FocusedRow;
            if (currentExclusions.Contains(focusedRow.Id))
            {
                selectedNodes.Do(s => AdjustExclusions(s, currentExclusions));
            }
            else
            {
                selectedNodes.Do(s => AdjustGraphExclusions(s, currentExclusions));
            }

            var shareExcludedComponents = clientSettings.ShareHotspotComponentsExcludedByNCrunch.Get();
            var targetedSetting = new TargetedSetting(nonComponentSetting, new SnapshotSettingsTarget(shareExcludedComponents));
            var targetedSettingToClear = new TargetedSetting(nonComponentSetting, new SnapshotSettingsTarget(!shareExcludedComponents));

            ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(targetedSetting, new HotSpotsLineExclusions(currentExclusions.ToArray()));
            ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(targetedSettingToClear, null);
        }

        /// <summary>
        /// Selection events from elsewhere move focus here, or queue it until the test appears.
        /// </summary>
        private void OnTestSelected(TestSelectedEvent obj) => ChangeFocus(obj.TestName);

        private void ResetTreeContent()
        {
            Tree.BindToRows(new TreeGridRowCollection(new List<TreeGridRow>(0)), typeof(TestTreeRow));
            pieSections[0].Value = 0;
            pieSections[1].Value = 0;
            pieSections[2].Value = 0;
            pieSections[3].Value = 0;
            pieSections[4].Value = 100;

            pieGraph.RefreshData();
        }

        /// <summary>
        /// Enabling the engine may change which controls show, so layout is run again.
        /// </summary>
        private void OnEngineEnabled(EngineEnabledEvent obj) => InvokeOnUI(AdjustScaling);

        private void OnUIColorsChanged(UIColorsChangedEvent obj) => OnUIColorsChanged();

        /// <summary>
        /// Disposes the designer container, which owns the image lists and binding source created
        /// with it, before base disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-built layout: controls are created, layout is suspended while properties,
        /// images, tab pages and event handlers are set, then layout is resumed in child-to-parent
        /// order. Image lists added to components are disposed with that container.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            var resources = new ComponentResourceManager(typeof(TestsWindow));
            imagesSmall = new ImageList(components);
            iconImages = new ImageList(components);
            mainSplitter = new SplitContainer();
            notRunTestsLabel = new Label();
            pieGraph = new HorizontalPieGraph();
            Tree = new TreeGrid();
            imagesSecondary = new ImageList(components);
            toolStrip1 = new ToolStrip();
            traceTabControl = new ColorAlignedTabControl();
            tracePageTab = new TabPage();
            traceOutputControl = new TextDisplay();
            tracePerfTab = new TabPage();
            testExecutionProfileToolstrip = new ToolStrip();
            buttonExpandAll = new ToolStripButton();
            buttonCollapseAll = new ToolStripButton();
            buttonExport = new ToolStripSplitButton();
            exportToTextMenuItem = new ToolStripMenuItem();
            exportToCsvMenuItem = new ToolStripMenuItem();
            tree = new TreeGrid();
            testWindowHotspotsTab = new TabPage();
            hotspotsToolstrip = new ToolStrip();
            testWindowHotspotsTree = new TreeGrid();
            hotspotsImages = new ImageList(components);
            exportImages = new ImageList(components);
            exportFileDialog = new SaveFileDialog();
            testTreeRowBindingSource = new BindingSource(components);
            hotspotsIconImages = new ImageList(components);
            hotspotsExportImages = new ImageList(components);
            mainSplitter.Panel1.SuspendLayout();
            mainSplitter.Panel2.SuspendLayout();
            mainSplitter.SuspendLayout();
            traceTabControl.SuspendLayout();
            tracePageTab.SuspendLayout();
            tracePerfTab.SuspendLayout();
            testExecutionProfileToolstrip.SuspendLayout();
            testWindowHotspotsTab.SuspendLayout();
            ((ISupportInitialize) testTreeRowBindingSource).BeginInit();
            SuspendLayout();

            imagesSmall.ImageStream = (ImageListStreamer) resources.GetObject("imagesSmall.ImageStream");
            imagesSmall.TransparentColor = Color.Transparent;
            imagesSmall.Images.SetKeyName(0, "Image0");
            imagesSmall.Images.SetKeyName(1, "Image1");
            imagesSmall.Images.SetKeyName(2, "Image2");
            imagesSmall.Images.SetKeyName(3, "Image3");
            imagesSmall.Images.SetKeyName(4, "Image4");
            imagesSmall.Images.SetKeyName(5, "Image5");
            imagesSmall.Images.SetKeyName(6, "Image6");
            imagesSmall.Images.SetKeyName(7, "Image7");
            imagesSmall.Images.SetKeyName(8, "Image8");
            imagesSmall.Images.SetKeyName(9, "Image9");
            imagesSmall.Images.SetKeyName(10, "Image10");
            imagesSmall.Images.SetKeyName(11, "Image11");
            imagesSmall.Images.SetKeyName(12, "Image12");

            iconImages.ImageStream = (ImageListStreamer) resources.GetObject("iconImages.ImageStream");
            iconImages.TransparentColor = Color.Transparent;
            iconImages.Images.SetKeyName(0, "Image0");
            iconImages.Images.SetKeyName(1, "Image1");
            iconImages.Images.SetKeyName(2, "Image2");
            iconImages.Images.SetKeyName(3, "Image3");
            iconImages.Images.SetKeyName(4, "Image4");
            iconImages.Images.SetKeyName(5, "Image5");
            iconImages.Images.SetKeyName(6, "Image6");
            iconImages.Images.SetKeyName(7, "Image7");
            iconImages.Images.SetKeyName(8, "Image8");
            iconImages.Images.SetKeyName(9, "Image9");
            iconImages.Images.SetKeyName(10, "Image10");
            iconImages.Images.SetKeyName(11, "Image11");
            iconImages.Images.SetKeyName(12, "Image12");
            iconImages.Images.SetKeyName(13, "Image13");
            iconImages.Images.SetKeyName(14, "Image14");
            iconImages.Images.SetKeyName(15, "Image15");
            iconImages.Images.SetKeyName(16, "Image16");
            iconImages.Images.SetKeyName(17, "Image17");
            iconImages.Images.SetKeyName(18, "Image18");
            iconImages.Images.SetKeyName(19, "Image19");
            iconImages.Images.SetKeyName(20, "Image20");
            iconImages.Images.SetKeyName(21, "Image21");
            iconImages.Images.SetKeyName(22, "Image22");

            mainSplitter.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            mainSplitter.BackColor = SystemColors.ControlLight;
            mainSplitter.Location = new Point(0, 0);
            mainSplitter.Margin = new Padding(0);
            mainSplitter.Name = "mainSplitter";
            mainSplitter.Orientation = Orientation.Horizontal;
            mainSplitter.Panel1.Controls.Add(notRunTestsLabel);
            mainSplitter.Panel1.Controls.Add(pieGraph);
            mainSplitter.Panel1.Controls.Add(Tree);
            mainSplitter.Panel1.Controls.Add(toolStrip1);
            mainSplitter.Panel2.Controls.Add(traceTabControl);
            mainSplitter.Size = new Size(805, 548);
            mainSplitter.SplitterDistance = 318;
            mainSplitter.SplitterWidth = 5;
            mainSplitter.TabIndex = 2;

            notRunTestsLabel.BackColor = Color.FromArgb(255, 255, 245);
            notRunTestsLabel.Location = new Point(0, 22);
            notRunTestsLabel.Margin = new Padding(0);
            notRunTestsLabel.Name = "notRunTestsLabel";
            notRunTestsLabel.Padding = new Padding(3, 3, 0, 0);
            notRunTestsLabel.Size = new Size(806, 20);
            notRunTestsLabel.TabIndex = 3;
            notRunTestsLabel.Text = "Engine status";

            pieGraph.BackColor = SystemColors.ControlLight;
            pieGraph.BorderColor = Color.Black;
            pieGraph.DrawBorder = false;
            pieGraph.Location = new Point(0, 43);
            pieGraph.Name = "pieGraph";
            pieGraph.Size = new Size(808, 10);
            pieGraph.TabIndex = 5;

            Tree.AllowColumnActions = true;
            Tree.AllowDrop = true;
            Tree.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Tree.BackColor = SystemColors.ControlLightLight;
            Tree.DrawCellBorder = true;
            Tree.DrawExpander = true;
            Tree.DrawHighlightedSelectedRow = true;
            Tree.LeftMargin = 5;
            Tree.Location = new Point(0, 52);
            Tree.Name = "Tree";
            Tree.ShowColumnHeaders = true;
            Tree.Size = new Size(805, 265);
            Tree.TabIndex = 4;
            Tree.Text = "Tree";
            Tree.TreeImagesPrimary = imagesSmall;
            Tree.TreeImagesSecondary = imagesSecondary;
            Tree.FocusedRowChanged += Tree_FocusedRowChanged;
            Tree.LayoutUpdated += Tree_LayoutUpdated;
            Tree.SortOrderChanged += Tree_SortOrderChanged;
            Tree.DoubleClick += Tree_DoubleClick;
            Tree.KeyPress += Tree_KeyPress;
            Tree.MouseUp += OnTreeMouseUp;

            imagesSecondary.ImageStream = (ImageListStreamer) resources.GetObject("imagesSecondary.ImageStream");
            imagesSecondary.TransparentColor = Color.Transparent;
            imagesSecondary.Images.SetKeyName(0, "Image0");
            imagesSecondary.Images.SetKeyName(1, "Image1");
            imagesSecondary.Images.SetKeyName(2, "Image2");
            imagesSecondary.Images.SetKeyName(3, "Image3");
            imagesSecondary.Images.SetKeyName(4, "Image4");
            imagesSecondary.Images.SetKeyName(5, "Image5");
            imagesSecondary.Images.SetKeyName(6, "Image6");
            imagesSecondary.Images.SetKeyName(7, "Image7");

            toolStrip1.GripStyle = ToolStripGripStyle.Hidden;
            toolStrip1.LayoutStyle = ToolStripLayoutStyle.HorizontalStackWithOverflow;
            toolStrip1.Location = new Point(0, 0);
            toolStrip1.Name = "toolStrip1";
            toolStrip1.RenderMode = ToolStripRenderMode.Professional;
            toolStrip1.Size = new Size(805, 25);
            toolStrip1.TabIndex = 2;
            toolStrip1.Text = "toolStrip1";

            traceTabControl.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            traceTabControl.Controls.Add(tracePageTab);
            traceTabControl.Controls.Add(tracePerfTab);
            traceTabControl.Controls.Add(testWindowHotspotsTab);
            traceTabControl.DrawMode = TabDrawMode.OwnerDrawFixed;
            traceTabControl.Font = new Font(FontFamily.GenericSansSerif, 9.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            traceTabControl.ItemSize = new Size(125, 18);
            traceTabControl.Location = new Point(0, 0);
            traceTabControl.Margin = new Padding(0);
            traceTabControl.Name = "traceTabControl";
            traceTabControl.Padding = new Point(0, 0);
            traceTabControl.SelectedIndex = 0;
            traceTabControl.Size = new Size(804, 226);
            traceTabControl.SizeMode = TabSizeMode.Fixed;
            traceTabControl.TabIndex = 0;
            traceTabControl.SelectedIndexChanged += TraceTabControl_SelectedIndexChanged;

            tracePageTab.Controls.Add(traceOutputControl);
            tracePageTab.Location = new Point(4, 22);
            tracePageTab.Margin = new Padding(0);
            tracePageTab.Name = "tracePageTab";
            tracePageTab.Size = new Size(796, 200);
            tracePageTab.TabIndex = 0;
            tracePageTab.Text = "Trace Output";
            tracePageTab.UseVisualStyleBackColor = true;

            traceOutputControl.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            traceOutputControl.BackColor = SystemColors.ControlLightLight;
            traceOutputControl.Font = new Font(FontFamily.GenericMonospace, 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            traceOutputControl.IsFaded = false;
            traceOutputControl.Location = new Point(0, 0);
            traceOutputControl.Margin = new Padding(0);
            traceOutputControl.Name = "traceOutputControl";
            traceOutputControl.Size = new Size(796, 200);
            traceOutputControl.TabIndex = 1;

            tracePerfTab.Controls.Add(testExecutionProfileToolstrip);
            tracePerfTab.Controls.Add(tree);
            tracePerfTab.Location = new Point(4, 22);
            tracePerfTab.Margin = new Padding(0);
            tracePerfTab.Name = "tracePerfTab";
            tracePerfTab.Size = new Size(796, 200);
            tracePerfTab.TabIndex = 1;
            tracePerfTab.Text = "Execution Times";
            tracePerfTab.UseVisualStyleBackColor = true;

            testExecutionProfileToolstrip.Items.AddRange(new ToolStripItem[] { buttonExpandAll, buttonCollapseAll, buttonExport });
            testExecutionProfileToolstrip.Location = new Point(0, 0);
            testExecutionProfileToolstrip.Name = "testExecutionProfileToolstrip";
            testExecutionProfileToolstrip.RenderMode = ToolStripRenderMode.Professional;
            testExecutionProfileToolstrip.Size = new Size(796, 25);
            testExecutionProfileToolstrip.TabIndex = 1;
            testExecutionProfileToolstrip.Text = "toolStrip1";

            buttonExpandAll.DisplayStyle = ToolStripItemDisplayStyle.Image;
            buttonExpandAll.Image = (Image) resources.GetObject("buttonExpandAll.Image");
            buttonExpandAll.ImageTransparentColor = Color.Magenta;
            buttonExpandAll.Name = "buttonExpandAll";
            buttonExpandAll.Size = new Size(23, 22);
            buttonExpandAll.Text = "Expand All";
            buttonExpandAll.Click += buttonExpandAll_Click;

            buttonCollapseAll.DisplayStyle = ToolStripItemDisplayStyle.Image;
            buttonCollapseAll.Image = (Image) resources.GetObject("buttonCollapseAll.Image");
            buttonCollapseAll.ImageTransparentColor = Color.Magenta;
            buttonCollapseAll.Name = "buttonCollapseAll";
            buttonCollapseAll.Size = new Size(23, 22);
            buttonCollapseAll.Text = "Collapse All";
            buttonCollapseAll.Click += buttonCollapseAll_Click;

            buttonExport.DisplayStyle = ToolStripItemDisplayStyle.Image;
            buttonExport.DropDownItems.AddRange(new ToolStripItem[] { exportToTextMenuItem, exportToCsvMenuItem });
            buttonExport.Image = (Image) resources.GetObject("buttonExport.Image");
            buttonExport.ImageTransparentColor = Color.Magenta;
            buttonExport.Name = "buttonExport";
            buttonExport.Size = new Size(32, 22);
            buttonExport.Text = "Export";

            exportToTextMenuItem.DisplayStyle = ToolStripItemDisplayStyle.Text;
            exportToTextMenuItem.Name = "exportToTextMenuItem";
            exportToTextMenuItem.Size = new Size(167, 22);
            exportToTextMenuItem.Text = "Export to Text File";
            exportToTextMenuItem.Click += exportToTextMenuItem_Click;

            exportToCsvMenuItem.DisplayStyle = ToolStripItemDisplayStyle.Text;
            exportToCsvMenuItem.Name = "exportToCsvMenuItem";
            exportToCsvMenuItem.Size = new Size(167, 22);
            exportToCsvMenuItem.Text = "Export to CSV File";
            exportToCsvMenuItem.Click += exportToCsvMenuItem_Click;

            tree.AllowColumnActions = true;
            tree.AllowDrop = true;
            tree.BackColor = Color.FromArgb(255, 255, 255);
            tree.DrawCellBorder = true;
            tree.DrawExpander = true;
            tree.DrawHighlightedSelectedRow = true;
            tree.LeftMargin = 5;
            tree.Location = new Point(0, 22);
            tree.Name = "tree";
            tree.ShowColumnHeaders = true;
            tree.Size = new Size(796, 178);
            tree.TabIndex = 0;
            tree.Text = "Execution Steps";
            tree.TreeImagesPrimary = null;
            tree.TreeImagesSecondary = null;
            tree.LayoutUpdated += Executions_LayoutUpdated;
            tree.SortOrderChanged += PerfSortOrderChanged;

            testWindowHotspotsTab.Controls.Add(hotspotsToolstrip);
            testWindowHotspotsTab.Controls.Add(testWindowHotspotsTree);
            testWindowHotspotsTab.Location = new Point(4, 22);
            testWindowHotspotsTab.Name = "testWindowHotspotsTab";
            testWindowHotspotsTab.Size = new Size(796, 200);
            testWindowHotspotsTab.TabIndex = 2;
            testWindowHotspotsTab.Text = "Hot Spots";
            testWindowHotspotsTab.UseVisualStyleBackColor = true;

            hotspotsToolstrip.Location = new Point(0, 0);
            hotspotsToolstrip.Name = "hotspotsToolstrip";
            hotspotsToolstrip.RenderMode = ToolStripRenderMode.Professional;
            hotspotsToolstrip.Size = new Size(796, 25);
            hotspotsToolstrip.TabIndex = 1;

            testWindowHotspotsTree.AllowColumnActions = true;
            testWindowHotspotsTree.AllowDrop = true;
            testWindowHotspotsTree.DrawCellBorder = true;
            testWindowHotspotsTree.DrawExpander = false;
            testWindowHotspotsTree.DrawHighlightedSelectedRow = true;
            testWindowHotspotsTree.LeftMargin = 0;
            testWindowHotspotsTree.Location = new Point(-1, 20);
            testWindowHotspotsTree.Name = "testWindowHotspotsTree";
            testWindowHotspotsTree.ShowColumnHeaders = true;
            testWindowHotspotsTree.Size = new Size(797, 180);
            testWindowHotspotsTree.TabIndex = 0;
            testWindowHotspotsTree.TreeImagesPrimary = null;
            testWindowHotspotsTree.TreeImagesSecondary = null;
            testWindowHotspotsTree.FocusedRowChanged += testWindowHotspotsTree_FocusedRowChanged;
            testWindowHotspotsTree.LayoutUpdated += testWindowHotspotsTree_LayoutUpdated;
            testWindowHotspotsTree.SortOrderChanged += testWindowHotspotsTree_SortOrderChanged;
            testWindowHotspotsTree.DoubleClick += testWindowHotspotsTree_DoubleClick;

            hotspotsImages.ImageStream = (ImageListStreamer) resources.GetObject("hotspotsImages.ImageStream");
            hotspotsImages.TransparentColor = Color.Transparent;
            hotspotsImages.Images.SetKeyName(0, "Image0");
            hotspotsImages.Images.SetKeyName(1, "Image1");
            hotspotsImages.Images.SetKeyName(2, "Image2");
            hotspotsImages.Images.SetKeyName(3, "Image3");
            hotspotsImages.Images.SetKeyName(4, "Image4");
            hotspotsImages.Images.SetKeyName(5, "Image5");
            hotspotsImages.Images.SetKeyName(6, "Image6");
            hotspotsImages.Images.SetKeyName(7, "Image7");
            hotspotsImages.Images.SetKeyName(8, "Image8");
            hotspotsImages.Images.SetKeyName(9, "Image9");
            hotspotsImages.Images.SetKeyName(10, "Image10");

            exportImages.ImageStream = (ImageListStreamer) resources.GetObject("exportImages.ImageStream");
            exportImages.TransparentColor = Color.Transparent;
            exportImages.Images.SetKeyName(0, "Image0");
            exportImages.Images.SetKeyName(1, "Image1");
            exportImages.Images.SetKeyName(2, "Image2");
            exportImages.Images.SetKeyName(3, "Image3");
            exportImages.Images.SetKeyName(4, "Image4");
            exportImages.Images.SetKeyName(5, "Image5");
            exportImages.Images.SetKeyName(6, "Image6");
            exportImages.Images.SetKeyName(7, "Image7");
            exportImages.Images.SetKeyName(8, "Image8");
            exportImages.Images.SetKeyName(9, "Image9");
            exportImages.Images.SetKeyName(10, "Image10");
            exportImages.Images.SetKeyName(11, "Image11");
            exportImages.Images.SetKeyName(12, "Image12");
            exportImages.Images.SetKeyName(13, "Image13");
            exportImages.Images.SetKeyName(14, "Image14");
            exportImages.Images.SetKeyName(15, "Image15");
            exportImages.Images.SetKeyName(16, "Image16");
            exportImages.Images.SetKeyName(17, "Image17");
            exportImages.Images.SetKeyName(18, "Image18");
            exportImages.Images.SetKeyName(19, "Image19");
            exportImages.Images.SetKeyName(20, "Image20");
            exportImages.Images.SetKeyName(21, "Image21");
            exportImages.Images.SetKeyName(22, "Image22");

            testTreeRowBindingSource.DataSource = typeof(TestTreeRow);

            hotspotsIconImages.ImageStream = (ImageListStreamer) resources.GetObject("hotspotsIconImages.ImageStream");
            hotspotsIconImages.TransparentColor = Color.Transparent;
            hotspotsIconImages.Images.SetKeyName(0, "Image0");
            hotspotsIconImages.Images.SetKeyName(1, "Image1");
            hotspotsIconImages.Images.SetKeyName(2, "Image2");
            hotspotsIconImages.Images.SetKeyName(3, "Image3");
            hotspotsIconImages.Images.SetKeyName(4, "Image4");
            hotspotsIconImages.Images.SetKeyName(5, "Image5");
            hotspotsIconImages.Images.SetKeyName(6, "Image6");
            hotspotsIconImages.Images.SetKeyName(7, "Image7");
            hotspotsIconImages.Images.SetKeyName(8, "Image8");

            hotspotsExportImages.ImageStream = (ImageListStreamer) resources.GetObject("hotspotsExportImages.ImageStream");
            hotspotsExportImages.TransparentColor = Color.Transparent;
            hotspotsExportImages.Images.SetKeyName(0, "Image0");
            hotspotsExportImages.Images.SetKeyName(1, "Image1");
            hotspotsExportImages.Images.SetKeyName(2, "Image2");
            hotspotsExportImages.Images.SetKeyName(3, "Image3");
            hotspotsExportImages.Images.SetKeyName(4, "Image4");
            hotspotsExportImages.Images.SetKeyName(5, "Image5");
            hotspotsExportImages.Images.SetKeyName(6, "Image6");
            hotspotsExportImages.Images.SetKeyName(7, "Image7");
            hotspotsExportImages.Images.SetKeyName(8, "Image8");

            AutoScaleMode = AutoScaleMode.Inherit;
            Controls.Add(mainSplitter);
            Name = "TestsWindow";
            Size = new Size(805, 552);
            Layout += TestsWindow_Layout;
            Resize += TestsWindow_Resize;
            mainSplitter.Panel1.ResumeLayout(false);
            mainSplitter.Panel1.PerformLayout();
            mainSplitter.Panel2.ResumeLayout(false);
            mainSplitter.ResumeLayout(false);
            traceTabControl.ResumeLayout(false);
            tracePageTab.ResumeLayout(false);
            tracePerfTab.ResumeLayout(false);
            tracePerfTab.PerformLayout();
            testExecutionProfileToolstrip.ResumeLayout(false);
            testExecutionProfileToolstrip.PerformLayout();
            testWindowHotspotsTab.ResumeLayout(false);
            testWindowHotspotsTab.PerformLayout();
            ((ISupportInitialize) testTreeRowBindingSource).EndInit();
            ResumeLayout(false);
        }
    }
}

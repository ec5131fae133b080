/*
 * Hosts the Hot Spots tool window, which has two tree grids: a solution structure grid
 * (SolutionGrid) and a grid of hot spot rows (Tree). It keeps them in step with the event router.
 * Refresh, progress and out-of-date events update the bound rows, a two-part progress bar and a
 * status label. User actions such as focus changes, exclusion toggles and scrolling near the end
 * of a limited list publish update requests in return. Exclusion toggles rewrite the exclusion
 * lists in client settings. Layout, sort order and menu choices are saved as user settings and
 * restored in ApplySettings. Initialise must run before any event handler uses the progress
 * sections or the grids' bound rows.
 */
namespace nCrunch.VSAddIn.UI.HotSpots
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Linq;
    using System.Windows.Forms;

    using nCrunch.Client.EngineHosting;
    using nCrunch.Client.Model.CodeCoverage.UI;
    using nCrunch.Client.ProgressReporting;
    using nCrunch.Client.Settings;
    using nCrunch.Client.UI;
    using nCrunch.Client.UI.ContextualCommands;
    using nCrunch.Client.UI.ContextualCommands.Commands;
    using nCrunch.Client.UI.HotSpots.Events;
    using nCrunch.Client.UI.HotSpots.Rows;
    using nCrunch.Client.UI.TreeGridControl;
    using nCrunch.Common;
    using nCrunch.Common.Containers;
    using nCrunch.Common.EventPiping;
    using nCrunch.Common.IO;
    using nCrunch.Core;
    using nCrunch.Core.Settings;
    using nCrunch.VSAddIn.UI.MenuOptions.HotSpotsWindow;
    using nCrunch.VSAddIn.UI.TreeGridControl;
    using nCrunch.VSAddIn.UI.TreeGridControl.Columns;

    public class HotSpotsWindow : HotSpotsWindowBase, IToolWindowWithMenuOptions, IHotSpotsExportingWindow
    {
        /// <summary>
        /// Wraps the toolbar above SolutionGrid. It is built in the constructor, and its menu items
        /// are only created later in Initialise.
        /// </summary>
        private readonly HotSpotsSolutionWindowMenuOptions _menuSolutionOptions;
        /// <summary>
        /// Wraps the toolbar above Tree, with the same split between construction and menu creation
        /// as the solution toolbar.
        /// </summary>
        private readonly HotSpotsWindowMenuOptions _menuOptions;
        /// <summary>
        /// Brush for excluded rows in both grids. It is rebuilt on each colour change by blending
        /// the foreground 50% toward the background.
        /// </summary>
        private Brush _excludedTextBrush;
        /// <summary>
        /// Rows currently bound to Tree. Null until ClearData or a refresh event sets it. The
        /// update and out-of-date handlers skip their row work while it is null.
        /// </summary>
        private TreeGridRowCollection _hotSpotsRows;
        /// <summary>
        /// True when the last refresh delivered only part of the rows. This turns on incremental
        /// loading on scroll and the "X rows out of Y" status text.
        /// </summary>
        private bool _dataIsLimited;
        /// <summary>
        /// Set while an update is pending and cleared by the next refresh. It keeps
        /// tree_ScrollBarChanged from publishing a second request before the first is answered.
        /// </summary>
        private bool _dataIsBeingUpdated;
        /// <summary>
        /// Number of whole rows that fit in Tree's height, recomputed on every layout pass. Scroll
        /// paging uses it.
        /// </summary>
        private int _nrOfItemsOnScreen;
        /// <summary>
        /// Two progress bar sections whose values always sum to 100. Index 0 is the completed part
        /// and index 1 is the rest.
        /// </summary>
        private PieSection[] _progressSections;
        /// <summary>
        /// Total row count reported by the last refresh event. It is shown only when the data is
        /// limited.
        /// </summary>
        private int _totalNumberOfRows;
        private IContainer components;
        private ImageList menuImageList;
        private ImageList menuImageListDark;
        private SplitContainer HotSpotsSplitContainer;
        private TreeGrid Tree;
        private TreeGrid SolutionGrid;
        private ImageList treeImageList;
        private ToolStrip solutionMenuToolStrip;
        private ToolStrip hotSpotsMenuToolStrip;
        private Label NotificationLabel;
        private HorizontalPieGraph Graph;
        private SaveFileDialog SaveFileDialog;
        /// <summary>
        /// Starts as OutDated so the status label has a defined colour state before the first
        /// refresh.
        /// </summary>
        private StatusLabelOptionState _currentState = StatusLabelOptionState.OutDated;
        /// <summary>
        /// Base background tint for the out-of-date status. setStatusColor blends it 10% toward the
        /// window background.
        /// </summary>
        private LightweightColor _notificationColor = new LightweightColor(255, 247, 249, 229);

        /// <summary>
        /// Constructs the controls, scales both toolbars for DPI, and subscribes to scaling and
        /// colour changes. The other event subscriptions wait until Initialise.
        /// </summary>
        public HotSpotsWindow()
        {
            InitializeComponent();
            solutionMenuToolStrip.ScaleToolStripToCorrectDpi(this);
            hotSpotsMenuToolStrip.ScaleToolStripToCorrectDpi(this);
            _menuSolutionOptions = new HotSpotsSolutionWindowMenuOptions(solutionMenuToolStrip, this, menuImageList, menuImageListDark);
            _menuOptions = new HotSpotsWindowMenuOptions(hotSpotsMenuToolStrip, this, menuImageList, menuImageListDark);
            // On a UI scaling change, layout is recomputed, both grids take the new scaling, and
            // colours are rebound. Colours are rebound because bindToColors also rebuilds the
            // excluded-text brush and reapplies layout.
            EventRouter.SubscribeTo<UiScalingChangedEvent>(e =>
            {
                applyLayout();
                Tree.UiScaling = UiScaling;
                SolutionGrid.UiScaling = UiScaling;
                bindToColors();
                setControlPositions();
            });
            EventRouter.SubscribeTo<UIColorsChangedEvent>(e => bindToColors());
        }

        protected override void Initialise()
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                // The bar starts at 0% complete: the first section is 0 and the second is 100.
                _progressSections = new[]
                    {
                        new PieSection(0, LightweightColor.Colors.Green),
                        new PieSection(100, LightweightColor.Colors.FadedGreen),
                    };
                Graph.SetSections(_progressSections);
                Graph.RefreshData();

                EventRouter.SubscribeTo<EngineEnabledEvent>(e => applyLayout());
                // Toggling a structure exclusion goes through the local try/catch wrapper.
                // adjustExclusions rewrites settings and then requests a refresh.
                EventRouter.SubscribeTo<HotSpotsToggleInclusionEvent>(e => doWithExceptionHandling(adjustExclusions));
                EventRouter.SubscribeTo<HotSpotsToggleLineInclusionEvent>(e => CallForRefresh());
                EventRouter.SubscribeTo<HotSpotsRequestUpdateEvent>(e => dataIsBeingUpdated());
                EventRouter.SubscribeTo<HotSpotsStartProgressUpdateEvent>(e => dataIsBeingUpdated());
                EventRouter.SubscribeTo<HotSpotsDataIsOutOfDateEvent>(e => showDataIsOutdated());
                EventRouter.SubscribeTo<MainWindowResizeMoveEvent>(e => applyLayout());
                EventRouter.SubscribeTo<UiScalingChangedEvent>(e => applyLayout());
                // Progress updates are delivered on the UI thread, since graphSetPercentage
                // touches the Graph control.
                EventRouter.SubscribeTo<HotSpotsUpdateProgressEvent>(e => graphSetPercentage(e.Progress), EventSubscriptionThread.UIThread, null, 100);

                applyLayout();

                // Both grids get empty collections first, so they hold no rows until a refresh
                // event arrives.
                Tree.BindToRows(new TreeGridRowCollection(), typeof(HotSpotsTreeRow));
                SolutionGrid.BindToRows(new TreeGridRowCollection(), typeof(HotSpotsStructureRow));

                applyLayout();

                // Subscribed only after both grids are bound, so a refresh replaces existing empty
                // bindings.
                EventRouter.SubscribeTo<HotSpotsRefreshEvent>(hotSpotsRefresh);

                ServiceLocator.Get<LoadingJellybean>().Initialise(Tree, false, null, new ProgressActivityType[1]);

                _menuSolutionOptions.CreateMenuOptions();
                _menuOptions.CreateMenuOptions();

                // Each column asks getRowTextColor for a per-row format. Excluded structure rows
                // are drawn with the faded brush.
                foreach (var column in SolutionGrid.Columns)
                {
                    column.GetCustomTextFormat += getRowTextColor;
                }

                // Same hook for Tree's columns, using the hot spot row's own exclusion flag.
                foreach (var column in Tree.Columns)
                {
                    column.GetCustomTextFormat += getHotSpotsRowTextColor;
                }

                // Colours are bound after the menus exist, because bindToColors refreshes menu
                // item visibility.
                bindToColors();
                setControlPositions();
            });
        }

        /// <summary>
        /// Restores saved grid layouts, sort orders, menu choices and splitter position. A saved
        /// layout is applied only if it exists and has at least one column, so an empty saved
        /// layout leaves the grid's own columns in place.
        /// </summary>
        protected override void ApplySettings()
        {
            var settings = ServiceLocator.Get<ClientSettings>();
            var treeLayout = settings.HotSpotsTreeLayout.Get();
            if (treeLayout != null && treeLayout.Columns.Count > 0)
            {
                Tree.SetTreeLayoutData(treeLayout);
            }

            var solutionTreeLayout = settings.HotSpotsSolutionTreeLayout.Get();
            if (solutionTreeLayout != null && solutionTreeLayout.Columns.Count > 0)
            {
                SolutionGrid.SetTreeLayoutData(solutionTreeLayout);
            }

            Tree.SetTreeSortOrder(settings.HotSpotsTreeSortOrder.Get());
            SolutionGrid.SetTreeSortOrder(settings.HotSpotsSolutionTreeSortOrder.Get());

            var solutionwindowOptions = settings.HotSpotsSolutionWindowMenuOptions.Get();
            if (solutionwindowOptions != null)
            {
                _menuSolutionOptions.SelectOptionsFromSettings(solutionwindowOptions);
            }

            var windowOptions = settings.HotSpotsWindowMenuOptions.Get();
            if (windowOptions != null)
            {
                _menuOptions.SelectOptionsFromSettings(windowOptions);
            }

            // The splitter position is stored in the HotSpotsWindowSplitterDistance setting, and
            // each splitter move re-runs applyLayout.
            new SplitterDistanceStorage(HotSpotsSplitContainer, settings.HotSpotsWindowSplitterDistance, 30).OnMoveAction = applyLayout;

            // Menu selections are restored first and then applied, so each toolbar acts on the
            // restored state.
            _menuSolutionOptions.ApplySettings();
            _menuOptions.ApplySettings();
        }

        /// <summary>
        /// Records the state, recolours the label and builds its text. For example, 500 limited
        /// rows out of 2000 while updating gives "500 rows out of 2000 shown. Data is being
        /// updated. ". UpToDate adds no message, so unlimited data reads just "N rows shown. ".
        /// </summary>
        private void setStatusText(int numberOfRows, bool limited, StatusLabelOptionState state)
        {
            _currentState = state;
            setStatusColor();

            string message;
            switch (state)
            {
                case StatusLabelOptionState.UpToDate:
                    message = "";
                    break;
                case StatusLabelOptionState.OutDated:
                    message = "Data is out of date, click refresh to update. ";
                    break;
                case StatusLabelOptionState.Updating:
                    message = "Data is being updated. ";
                    break;
                default:
                    throw new ArgumentOutOfRangeException("state", state, null);
            }

            if (limited)
            {
                // _totalNumberOfRows must already hold the latest total, so hotSpotsRefresh sets
                // it before calling here.
                NotificationLabel.Text = "{0} rows out of {1} shown. {2}".FormatWith(numberOfRows, _totalNumberOfRows, message);
            }
            else
            {
                NotificationLabel.Text = "{0} rows shown. {1}".FormatWith(numberOfRows, message);
            }
        }

        /// <summary>
        /// Colours the label for _currentState. UpToDate and Updating tint the window background
        /// 10% toward green or faded green and keep the window foreground. OutDated tints the fixed
        /// notification colour toward the background and forces black text.
        /// </summary>
        private void setStatusColor()
        {
            switch (_currentState)
            {
                case StatusLabelOptionState.UpToDate:
                    NotificationLabel.ForeColor = ForeColor;
                    NotificationLabel.BackColor = Color.FromArgb(new LightweightColor(BackColor.ToArgb()).Tint(LightweightColor.Colors.Green, 10).ToArgb());
                    break;
                case StatusLabelOptionState.OutDated:
                    NotificationLabel.BackColor = Color.FromArgb((new LightweightColor(_notificationColor.ToArgb()).Tint(new LightweightColor(BackColor.ToArgb()), 10)).ToArgb());
                    NotificationLabel.ForeColor = Color.Black;
                    break;
                case StatusLabelOptionState.Updating:
                    NotificationLabel.ForeColor = ForeColor;
                    NotificationLabel.BackColor = Color.FromArgb(new LightweightColor(BackColor.ToArgb()).Tint(LightweightColor.Colors.FadedGreen, 10).ToArgb());
                    break;
                default:
                    throw new ArgumentOutOfRangeException("_currentState");
            }
        }

        /// <summary>
        /// Resets the bar to 0% and, if rows are bound, marks every row as updating and rebinds
        /// Tree so the marks are drawn. The pending flag is set only in that branch, so with no
        /// rows bound scroll paging is not blocked.
        /// </summary>
        private void dataIsBeingUpdated()
        {
            graphSetPercentage(0);

            if (_hotSpotsRows != null)
            {
                setStatusText(_hotSpotsRows.AllRows.Count, _dataIsLimited, StatusLabelOptionState.Updating);
                // The cast assumes every row in Tree's collection is a HotSpotsTreeRow. Tree is
                // only ever bound with that row type.
                _hotSpotsRows.AllRows.Cast<HotSpotsTreeRow>().Do(r => r.IsUpdating = true);
                Tree.BindToRows(_hotSpotsRows, typeof (HotSpotsTreeRow));
                _dataIsBeingUpdated = true;
            }
        }

        /// <summary>
        /// Like dataIsBeingUpdated, but flags rows as out of date and leaves the pending-update
        /// flag untouched. A later scroll can therefore still request more rows.
        /// </summary>
        private void showDataIsOutdated()
        {
            graphSetPercentage(0);

            if (_hotSpotsRows != null)
            {
                setStatusText(_hotSpotsRows.AllRows.Count, _dataIsLimited, StatusLabelOptionState.OutDated);
                _hotSpotsRows.AllRows.Cast<HotSpotsTreeRow>().Do(r => r.IsOutOfDate = true);
                Tree.BindToRows(_hotSpotsRows, typeof(HotSpotsTreeRow));
            }
        }

        /// <summary>
        /// Splits the bar as percentage and 100 minus percentage. For example, 30 gives 30
        /// completed and 70 remaining. Values are not clamped, so callers pass 0–100.
        /// </summary>
        private void graphSetPercentage(int percentage)
        {
            _progressSections[0].Value = percentage;
            _progressSections[1].Value = 100 - percentage;
            Graph.RefreshData();
        }

        /// <summary>
        /// Text format hook for Tree columns. Excluded rows get the faded brush, and every other
        /// row gets null.
        /// </summary>
        private TreeGridTextFormat getHotSpotsRowTextColor(TreeGridRow row)
        {
            if (((HotSpotsTreeRow)row).IsExcludedFromAggregation) 
            { 
                return new TreeGridTextFormat {TextBrush = _excludedTextBrush }; 
            }

            return null;
        }

        /// <summary>
        /// Toggles line exclusion for every selected Tree row and all its descendants. Whether to
        /// include or exclude is decided once, from the focused row's current membership in the
        /// list. With nothing selected it returns without touching settings. It does not request a
        /// refresh itself.
        /// </summary>
        public void AdjustLineExclusions()
        {
            doWithExceptionHandling(() =>
            {
                var hotSpotsTreeRows = Tree.GetSelection().Cast<HotSpotsTreeRow>().ToArray();

                if (hotSpotsTreeRows.Length == 0) { return; }

                var listSetting = ServiceLocator.Get<ClientSettings>().HotSpotsLineExclusionList;
                // Copied into a List so rows can be added and removed before the whole list is
                // written back.
                var exclusions = listSetting.Get().ToList();
                if (exclusions.Contains(((HotSpotsTreeRow) Tree.FocusedRow).Id))
                {
                    hotSpotsTreeRows.Do(row => includeLineChildren(row, exclusions));
                }
                else
                {
                    hotSpotsTreeRows.Do(row => excludeLineChildren(row, exclusions));
                }

                // This flag picks which of two snapshot targets receives the list. The other
                // target is set to null, so only one copy of the exclusions is stored.
                var pathDependant = ServiceLocator.Get<ClientSettings>().ShareHotspotComponentsExcludedByNCrunch.Get();
                ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(listSetting, new SnapshotSettingsTarget(pathDependant )), new HotSpotsLineExclusions(exclusions.ToArray()));
                ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(listSetting, new SnapshotSettingsTarget(!pathDependant)), null);
            });
        }

        /// <summary>
        /// Removes the row's id and recurses through its children, so including a parent includes
        /// its whole subtree.
        /// </summary>
        private void includeLineChildren(HotSpotsTreeRow row, System.Collections.Generic.List<string> exclusions)
        {
            exclusions.Remove(row.Id);
            row.ChildRows.Do(r => includeLineChildren((HotSpotsTreeRow)r, exclusions));
        }

        /// <summary>
        /// Adds the row's id only if absent, then recurses, so re-excluding an already excluded
        /// subtree leaves no duplicates.
        /// </summary>
        private void excludeLineChildren(HotSpotsTreeRow row, System.Collections.Generic.List<string> exclusions)
        {
            if (!exclusions.Contains(row.Id))
                exclusions.Add(row.Id);
            row.ChildRows.Do(r => excludeLineChildren((HotSpotsTreeRow)r, exclusions));
        }

        /// <summary>
        /// The structure-grid version of the exclusion toggle. It works on the settings'
        /// HotSpotsExclusions object directly instead of a copied list, writes it to the chosen
        /// target, clears the other target, and then requests a refresh. It returns early with no
        /// selection, so no refresh is requested then.
        /// </summary>
        private void adjustExclusions()
        {
            var hotSpotsStructureRows = getSelectedNodes().ToArray();

            if (hotSpotsStructureRows.Length == 0) { return; }

            var listSetting = ServiceLocator.Get<ClientSettings>().HotSpotsExclusionList;
            var exclusions = listSetting.Get();
            // The direction is decided by the focused row alone. A selection with mixed states is
            // all included or all excluded together.
            if (exclusions.Contains(((HotSpotsStructureRow)SolutionGrid.FocusedRow).Id))
            {
                hotSpotsStructureRows.Do(row => includeChildren(row, exclusions));
            }
            else
            {
                hotSpotsStructureRows.Do(row => excludeChildren(row, exclusions));
            }

            var pathDependant = ServiceLocator.Get<ClientSettings>().ShareHotspotComponentsExcludedByNCrunch.Get();
            ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(listSetting, new SnapshotSettingsTarget(pathDependant)), exclusions);
            ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(listSetting, new SnapshotSettingsTarget(!pathDependant)), null);

            CallForRefresh();
        }

        /// <summary>
        /// Requests an update sized to the number of rows now loaded, so a refresh keeps as many
        /// rows as are on screen. It reads _hotSpotsRows without a null check, so it is meant to
        /// run after ClearData or a refresh has set it.
        /// </summary>
        public void CallForRefresh()
        {
            EventRouter.Publish(new HotSpotsRequestUpdateEvent(_hotSpotsRows.AllRows.Count));
        }

        private void includeChildren(HotSpotsStructureRow row, HotSpotsExclusions exclusions)
        {
            exclusions.Remove(row.Id);
            row.ChildRows.Do(r => includeChildren((HotSpotsStructureRow)r, exclusions));
        }

        private void excludeChildren(HotSpotsStructureRow row, HotSpotsExclusions exclusions)
        {
            // Adds without a membership check. What happens to repeated ids depends on
            // HotSpotsExclusions.
            exclusions.Add(row.Id);
            row.ChildRows.Do(r => excludeChildren((HotSpotsStructureRow)r, exclusions));
        }

        /// <summary>
        /// Returns the selected structure rows. Every row in SolutionGrid is bound as
        /// HotSpotsStructureRow, so the cast matches.
        /// </summary>
        private System.Collections.Generic.IList<HotSpotsStructureRow> getSelectedNodes()
        {
            return SolutionGrid.GetSelection().Cast<HotSpotsStructureRow>().ToList();
        }

        /// <summary>
        /// Runs the action and logs any exception instead of letting it propagate to the event
        /// router or the WinForms message loop.
        /// </summary>
        private static void doWithExceptionHandling(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                ServiceLocator.Get<IErrorHandler>().LogException(e);
            }
        }

        public override string Caption
        {
            get
            {
                return "NCrunch Hot Spots";
            }
        }

        /// <summary>
        /// Saves both toolbars' selection states after any menu choice, so ApplySettings can
        /// restore them next time.
        /// </summary>
        public void AfterToolMenuOptionSelected()
        {
            SetUserSetting(ServiceLocator.Get<ClientSettings>().HotSpotsWindowMenuOptions, _menuOptions.GetSelectionState());
            SetUserSetting(ServiceLocator.Get<ClientSettings>().HotSpotsSolutionWindowMenuOptions, _menuSolutionOptions.GetSelectionState());
        }

        public Control GetControl()
        {
            return this;
        }

        /// <summary>
        /// Pulls the current colour scheme and pushes it to the window, split panels, toolbars and
        /// both grids. The split container and progress bar get the background tinted 10% toward
        /// the foreground, which makes them stand out from the panels. It ends by recolouring the
        /// status label and reapplying layout.
        /// </summary>
        private void bindToColors()
        {
            var colors = ServiceLocator.Get<ColorCoordinator>();

            var foreColor = colors.CurrentForegroundColor;
            var backColor = colors.CurrentBackgroundColor;
            BackColor = Color.FromArgb(backColor.ToArgb());
            ForeColor = Color.FromArgb(foreColor.ToArgb());
            HotSpotsSplitContainer.BackColor = Graph.BackColor = Color.FromArgb(backColor.Tint(foreColor, 10).ToArgb());

            HotSpotsSplitContainer.ForeColor = HotSpotsSplitContainer.Panel1.ForeColor = HotSpotsSplitContainer.Panel2.ForeColor = solutionMenuToolStrip.ForeColor = hotSpotsMenuToolStrip.ForeColor = NotificationLabel.ForeColor = ForeColor;
            HotSpotsSplitContainer.Panel1.BackColor = HotSpotsSplitContainer.Panel2.BackColor = solutionMenuToolStrip.BackColor = hotSpotsMenuToolStrip.BackColor = BackColor;

            solutionMenuToolStrip.BindColors(foreColor, backColor);
            hotSpotsMenuToolStrip.BindColors(foreColor, backColor);
            Tree.SetColors(foreColor, backColor);
            SolutionGrid.SetColors(foreColor, backColor);

            _menuSolutionOptions.RefreshMenuItemVisibleState();
            _menuOptions.RefreshMenuItemVisibleState();

            // Rebuilt here so excluded rows keep a 50% blend that stays readable under both light
            // and dark schemes.
            _excludedTextBrush = new SolidBrush(Color.FromArgb(foreColor.Tint(backColor, 50).ToArgb()));

            setStatusColor();
            applyLayout();
        }

        /// <summary>
        /// Empties both grids and resets totals. _hotSpotsRows becomes an empty, non-null
        /// collection, so later update and refresh calls still find a collection. The status shows
        /// 0 rows up to date and the refresh menu option is disabled.
        /// </summary>
        protected override void ClearData()
        {
            doWithExceptionHandling(() =>
            {
                SolutionGrid.BindToRows(new TreeGridRowCollection(), typeof(HotSpotsStructureRow));
                Tree.BindToRows(new TreeGridRowCollection(), typeof(HotSpotsTreeRow));
                _totalNumberOfRows = 0;

                _hotSpotsRows = new TreeGridRowCollection(new System.Collections.Generic.List<TreeGridRow>());
                setStatusText(0, false, StatusLabelOptionState.UpToDate);
                ServiceLocator.Get<RefreshMenuOption>().Disable();
            });
        }

        /// <summary>
        /// Applies a completed refresh. It fills the bar, clears the pending flag, stores the new
        /// rows and limit flag, and rebinds both grids. It then updates the status and syncs both
        /// exclude buttons with the focused rows.
        /// </summary>
        private void hotSpotsRefresh(HotSpotsRefreshEvent refreshEvent)
        {
            ErrorHandler.DoWithErrorHandling(() =>

            {
                graphSetPercentage(100);
                _dataIsBeingUpdated = false;
                _dataIsLimited = refreshEvent.DataIsLimited;
                _hotSpotsRows = refreshEvent.Rows;
                // Limited data may be a larger page requested by scrolling, so the scroll position
                // is kept. A full refresh starts from the top.
                if (!_dataIsLimited) { Tree.ScrollToTop(); }
                Tree.BindToRows(_hotSpotsRows, typeof(HotSpotsTreeRow));

                SolutionGrid.BindToRows(refreshEvent.SolutionRows, typeof(HotSpotsStructureRow));


                // If the structure grid has no focus yet, it focuses the first root row so the
                // exclude button and focus-driven updates have a row to act on.
                if (SolutionGrid.FocusedRow == null && refreshEvent.SolutionRows.RootRows.Any()) { SolutionGrid.FocusedRow = refreshEvent.SolutionRows.RootRows.First(); }

                // Set before setStatusText, which reads it for the "out of" total.
                _totalNumberOfRows = refreshEvent.TotalNumberOfRows;
                setStatusText(_hotSpotsRows.AllRows.Count, _dataIsLimited, StatusLabelOptionState.UpToDate);
                adjustExcludeButtonSelectionStatus();
                adjustExcludeLineButtonSelectionStatus();
            });
        }

        /// <summary>
        /// Text format hook for SolutionGrid columns. It mirrors getHotSpotsRowTextColor but reads
        /// the structure row's exclusion flag.
        /// </summary>
        private TreeGridTextFormat getRowTextColor(TreeGridRow row)
        {
            if (((HotSpotsStructureRow) row).IsExcludedFromAggregation)
            {
                return new TreeGridTextFormat { TextBrush = _excludedTextBrush };
            }

            return null;
        }

        /// <summary>
        /// The row count is computed before positioning. The row count reads Tree's current height,
        /// which setControlPositions then changes, so it uses the height from before this pass.
        /// </summary>
        private void applyLayout()
        {
            determineNumberOfItemsOnScreen();
            setControlPositions();
        }

        /// <summary>
        /// Stacks the controls from the top: the status label at 20 scaled pixels, the 2-pixel
        /// progress bar under it, and the split container filling the rest. At a scaling factor of
        /// 1.5 the label is 30 high, the bar is 3, and the split container starts at 33.
        /// </summary>
        private void setControlPositions()
        {
            UiScaling.SuppressHostSizeTranslation(this, () =>
                {
                    NotificationLabel.Width = NotificationLabel.Parent.Width;
                    NotificationLabel.Height = (int)(20 * ScalingFactor);
                    NotificationLabel.Top = 0;

                    Graph.Width = Graph.Parent.Width;
                    Graph.Height = (int)(2 * ScalingFactor);
                    Graph.Top = NotificationLabel.Bottom;

                    // Tree is raised one scaled pixel so it overlaps the bottom edge of the bar.
                    Tree.Top = Graph.Bottom - (int) (1 * ScalingFactor);
                    Tree.Height = Tree.Parent.Height - hotSpotsMenuToolStrip.Height;
                    Tree.Width = Tree.Parent.Width;

                    HotSpotsSplitContainer.Top = Graph.Bottom;
                    HotSpotsSplitContainer.Left = 0;
                    HotSpotsSplitContainer.Width = Width;
                    HotSpotsSplitContainer.Height = Height - Graph.Bottom;

                    // Both panels are given the container height minus the toolbar height. Each
                    // grid then fills its parent below a toolbar-height offset.
                    Tree.Parent.Height =
                    SolutionGrid.Parent.Height =
                        HotSpotsSplitContainer.Height - (hotSpotsMenuToolStrip.Height);

                    Tree.FillToParent(solutionMenuToolStrip.Height);
                    SolutionGrid.FillToParent(solutionMenuToolStrip.Height);
                });
        }

        /// <summary>
        /// Double-clicking a hot spot row asks for a jump to that row's source line, passing 1 as
        /// the third value. Nothing happens without a focused row.
        /// </summary>
        private void tree_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
                {
                    var row = (HotSpotsTreeRow) Tree.FocusedRow;

                
                    if (row != null)
                    {
                        EventRouter.Publish(new JumpToDocumentLineRequestedEvent(row.Source, row.LineIndex, 1));
                    }
                });
        }

        /// <summary>
        /// Persists Tree's sort order whenever the user changes it.
        /// </summary>
        private void tree_SortOrderChanged(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() => SetUserSetting(ServiceLocator.Get<ClientSettings>().HotSpotsTreeSortOrder, Tree.GetTreeSortOrder()));
        }

        /// <summary>
        /// Persists Tree's column layout and reapplies layout, since column changes can alter the
        /// usable area.
        /// </summary>
        private void treeOnLayoutUpdated(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
                {
                    SetUserSetting(ServiceLocator.Get<ClientSettings>().HotSpotsTreeLayout, Tree.GetTreeLayoutData());
                    applyLayout();
                });
        }

        private void hotSpotsWindow_Layout(object sender, LayoutEventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(applyLayout);
        }

        private void hotSpotsWindow_Resize(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(applyLayout);
        }

        private void solutionGrid_LayoutUpdated(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
                {
                    SetUserSetting(ServiceLocator.Get<ClientSettings>().HotSpotsSolutionTreeLayout, SolutionGrid.GetTreeLayoutData());
                    applyLayout();
                });
        }

        private void hotSpotsWindow_SizeChanged(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(applyLayout);
        }

        /// <summary>
        /// Tells listeners which components to focus on: the selected row ids, else the focused
        /// row's id, else an empty list. It then marks the current data as updating.
        /// </summary>
        private void solutionGrid_FocusedRowChanged(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                adjustExcludeButtonSelectionStatus();

                // Determine Affected project rows.
                var componentIds = SolutionGrid.SelectedRows.Select(r => r.Id).ToArray();

                if (componentIds.Length > 0)
                {
                    EventRouter.Publish(new HotSpotsChangeFocusEvent(componentIds));
                }
                else if (SolutionGrid.FocusedRow != null)
                {
                    EventRouter.Publish(new HotSpotsChangeFocusEvent(new string[] { SolutionGrid.FocusedRow.Id } ));
                }
                else
                {
                    EventRouter.Publish(new HotSpotsChangeFocusEvent(new string[] { }));
                }

                // Called after publishing, so the rows show as updating while the focus change is
                // served.
                dataIsBeingUpdated();
            });
        }

        /// <summary>
        /// Sets the exclude button's checked state to the focused structure row's exclusion flag.
        /// openContextMenu reads that state to choose the "Include" or "Exclude" label. With no
        /// focused row the button keeps its last state.
        /// </summary>
        private void adjustExcludeButtonSelectionStatus()
        {
            if (SolutionGrid.FocusedRow == null) { return;}

            var excludeButton = ServiceLocator.Get<ExcludeItemMenuOption>();

            if (((HotSpotsStructureRow)SolutionGrid.FocusedRow).IsExcludedFromAggregation)
            {
                excludeButton.IsChecked = true;
            }
            else
            {
                excludeButton.IsChecked = false;
            }
        }

        /// <summary>
        /// A right-click on Tree opens the line context menu. Errors are logged.
        /// </summary>
        private void tree_MouseUp(object sender, MouseEventArgs e)
        {
            doWithExceptionHandling(() =>
                {
                    if (e.Button == MouseButtons.Right)
                    {
                        openLineContextMenu();
                    }
                });
        }

        /// <summary>
        /// Builds the context menu for the focused hot spot line, colours it to the current scheme,
        /// and adds an include/exclude item whose label follows the line exclude button's checked
        /// state. Clicking the item selects that menu option.
        /// </summary>
        private void openLineContextMenu()
        {
            var focusedRow = (HotSpotsTreeRow) Tree.FocusedRow;
            var lineContextMenu = ServiceLocator.Get<IContextualCommandController>().GetContextMenuForContext(
                new CommandContext()
                    .WithObject(new SelectedDocumentLine(focusedRow.Source, focusedRow.LineIndex))
                    .WithAdjective("selected"),
                scalingFactorForMenu: UiScaling.GetScalingFactor(this),
                systemScale: UiScaling.GetSystemScale());

            var colors = ServiceLocator.Get<ColorCoordinator>();
            lineContextMenu.BindColors(colors.CurrentForegroundColor, colors.CurrentBackgroundColor);

            // A separator is added only when there are contextual commands, so the exclusion item
            // is never preceded by a separator alone.
            if (lineContextMenu.Items.Count > 0)
            {
                lineContextMenu.Items.Add(new ToolStripSeparator());
            }

            var excludeButton = ServiceLocator.Get<ExcludeLineItemMenuOption>();
            var excludeLineItem = excludeButton.IsChecked
                ? lineContextMenu.Items.Add("Include in &Hot Spots metrics", ContextualCommandResources.IncludeInMetrics)
                : lineContextMenu.Items.Add("Exclude from &Hot Spots metrics", ContextualCommandResources.ExcludeFromMetrics);

            excludeLineItem.Click += (sender, args) => excludeButton.SelectOption();

            lineContextMenu.Items.Insert(lineContextMenu.Items.Count - 1, excludeLineItem);
            lineContextMenu.Show(Cursor.Position.X, Cursor.Position.Y);
        }

        /// <summary>
        /// Same construction as openLineContextMenu, but built for the selected structure rows'
        /// contextual objects and driven by the structure exclude button.
        /// </summary>
        private void openContextMenu()
        {
            var contextMenu = ServiceLocator.Get<IContextualCommandController>().GetContextMenuForContext(
                new CommandContext()
                    .WithObjects(getSelectedContextualObjects())
                    .WithAdjective("selected"),
                scalingFactorForMenu: UiScaling.GetScalingFactor(this),
                systemScale: UiScaling.GetSystemScale());

            var colors = ServiceLocator.Get<ColorCoordinator>();
            contextMenu.BindColors(colors.CurrentForegroundColor, colors.CurrentBackgroundColor);

            if (contextMenu.Items.Count > 0)
            {
                contextMenu.Items.Add(new ToolStripSeparator());
            }

            var excludeButton = ServiceLocator.Get<ExcludeItemMenuOption>();
            var excludeItem = excludeButton.IsChecked
                ? contextMenu.Items.Add("Include in &Hot Spots metrics", ContextualCommandResources.IncludeInMetrics)
                : contextMenu.Items.Add("Exclude from &Hot Spots metrics", ContextualCommandResources.ExcludeFromMetrics);

            excludeItem.Click += (sender, args) => excludeButton.SelectOption();

            contextMenu.Items.Insert(contextMenu.Items.Count - 1, excludeItem);
            contextMenu.Show(Cursor.Position.X, Cursor.Position.Y);
        }

        /// <summary>
        /// Maps each selected structure row to its contextual object and drops rows that have none.
        /// </summary>
        private System.Collections.Generic.IList<object> getSelectedContextualObjects()
        {
            return getSelectedNodes().Select(n => n.GetContextualObject()).Where(o => o != null).ToList();
        }

        private void SolutionGrid_MouseUp(object sender, MouseEventArgs e)
        {
            doWithExceptionHandling(() =>
                {
                    if (e.Button == MouseButtons.Right)
                    {
                        openContextMenu();
                    }
                });
        }

        private void Tree_FocusedRowChanged(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(adjustExcludeLineButtonSelectionStatus);
        }

        /// <summary>
        /// Line counterpart of adjustExcludeButtonSelectionStatus. It sets the line exclude
        /// button's checked state from the focused Tree row.
        /// </summary>
        private void adjustExcludeLineButtonSelectionStatus()
        {
            if (Tree.FocusedRow == null) { return; }

            var excludeButton = ServiceLocator.Get<ExcludeLineItemMenuOption>();

            if (((HotSpotsTreeRow)Tree.FocusedRow).IsExcludedFromAggregation)
            {
                excludeButton.IsChecked = true;
            }
            else
            {
                excludeButton.IsChecked = false;
            }
        }

        private void hotSpotsWindow_VisibleChanged(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(applyLayout);
        }

        private void hotSpotsWindow_Load(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(applyLayout);
        }

        /// <summary>
        /// Loads more rows when the user scrolls within two screenfuls of the end of a limited
        /// list. With 20 rows on screen and a maximum of 1000, it fires above position 960 and
        /// requests the current count plus max(200, 500), which is 500 more. The pending flag stops
        /// further requests until the refresh arrives.
        /// </summary>
        private void tree_ScrollBarChanged(object sender, ScrollBarMovedEventArgs e)
        {
            if(!_dataIsLimited || _dataIsBeingUpdated) { return; }
            if (e.Position > e.Maximum - (2 * _nrOfItemsOnScreen))
            {
                _dataIsBeingUpdated = true;
                EventRouter.Publish(new HotSpotsRequestUpdateEvent(Tree.Rows.AllRows.Count + Math.Max((10 * _nrOfItemsOnScreen), 500)));
            }
        }

        /// <summary>
        /// Integer division, so a partly visible last row is not counted. For example, height 410
        /// with line height 20 gives 20.
        /// </summary>
        private void determineNumberOfItemsOnScreen()
        {
            _nrOfItemsOnScreen = Tree.Height / Tree.LineHeight;
        }

        private void SolutionGrid_SortOrderChanged(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() => SetUserSetting(ServiceLocator.Get<ClientSettings>().HotSpotsSolutionTreeSortOrder, SolutionGrid.GetTreeSortOrder()));
        }

        /// <summary>
        /// Asks for a .csv path and exports Tree's contents if the file can be written. The shared
        /// SaveFileDialog gets its extension and filter reset on each call, because text export
        /// changes them too.
        /// </summary>
        public void ExportHotSpotsToCsvFile()
        {
            SaveFileDialog.DefaultExt = "csv";
            SaveFileDialog.Filter = "CSV files|*.csv|All files|*.*";

            if (SaveFileDialog.ShowDialog(this) == DialogResult.OK)
            {
                var filepath = FilePath.FromAbsolutePath(SaveFileDialog.FileName);

                if (checkForFileWriteAccess(filepath))
                {
                    Tree.ExportContentsToCsvFile(filepath);
                }
            }
        }

        /// <summary>
        /// Shows an error box and returns false when the chosen file is locked against writing.
        /// Otherwise it returns true.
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

        /// <summary>
        /// Text counterpart of the CSV export, using the same dialog with a .txt extension and
        /// filter.
        /// </summary>
        public void ExportHotSpotsToTextFile()
        {
            SaveFileDialog.DefaultExt = "txt";
            SaveFileDialog.Filter = "Text files|*.txt|All files|*.*";

            if (SaveFileDialog.ShowDialog(this) == DialogResult.OK)
            {
                var filepath = FilePath.FromAbsolutePath(SaveFileDialog.FileName);

                if (checkForFileWriteAccess(filepath))
                {
                    Tree.ExportContentsToTextFile(filepath);
                }
            }
        }

        /// <summary>
        /// Disposes the components container, which owns the three image lists, then the base
        /// control.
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
        /// Creates and configures the child controls, image lists and event wiring. Layout is
        /// suspended during setup and resumed at the end. Both grids' focus, layout, sort and mouse
        /// events are wired here to the handlers above, which is how user actions reach the window
        /// logic.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            var resources = new ComponentResourceManager(typeof(HotSpotsWindow));
            menuImageList = new ImageList(components);
            menuImageListDark = new ImageList(components);
            HotSpotsSplitContainer = new SplitContainer();
            solutionMenuToolStrip = new ToolStrip();
            SolutionGrid = new TreeGrid();
            treeImageList = new ImageList(components);
            hotSpotsMenuToolStrip = new ToolStrip();
            Tree = new TreeGrid();
            NotificationLabel = new Label();
            Graph = new HorizontalPieGraph();
            SaveFileDialog = new SaveFileDialog();
            HotSpotsSplitContainer.Panel1.SuspendLayout();
            HotSpotsSplitContainer.Panel2.SuspendLayout();
            HotSpotsSplitContainer.SuspendLayout();
            SuspendLayout();

            menuImageList.ImageStream = (ImageListStreamer)resources.GetObject("menuImageList.ImageStream");
            menuImageList.TransparentColor = Color.Transparent;
            menuImageList.Images.SetKeyName(0, "CircleArrowsGreen.png");
            menuImageList.Images.SetKeyName(1, "DropDown.png");
            menuImageList.Images.SetKeyName(2, "Collapse.png");
            menuImageList.Images.SetKeyName(3, "ExcludeFromHotSpots.png");
            menuImageList.Images.SetKeyName(4, "Expand.png");
            menuImageList.Images.SetKeyName(5, "ShowExcludedHotSpots.png");
            menuImageList.Images.SetKeyName(6, "testcog.png");
            menuImageList.Images.SetKeyName(7, "ResetHotSpots.png");
            menuImageList.Images.SetKeyName(8, "Export_Dark.png");

            menuImageListDark.ImageStream = (ImageListStreamer)resources.GetObject("menuImageListDark.ImageStream");
            menuImageListDark.TransparentColor = Color.Transparent;
            menuImageListDark.Images.SetKeyName(0, "CircleArrowsGreen.png");
            menuImageListDark.Images.SetKeyName(1, "DropDown_Dark.png");
            menuImageListDark.Images.SetKeyName(2, "Collapse_Dark.png");
            menuImageListDark.Images.SetKeyName(3, "ExcludeFromHotSpots_dark.png");
            menuImageListDark.Images.SetKeyName(4, "Expand_Dark.png");
            menuImageListDark.Images.SetKeyName(5, "ShowExcludedHotSpots_dark.png");
            menuImageListDark.Images.SetKeyName(6, "testcog.png");
            menuImageListDark.Images.SetKeyName(7, "ResetHotSpots_dark.png");
            menuImageListDark.Images.SetKeyName(8, "Export_Dark.png");

            HotSpotsSplitContainer.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            HotSpotsSplitContainer.BackColor = SystemColors.ControlLight;
            HotSpotsSplitContainer.Location = new Point(0, 22);
            HotSpotsSplitContainer.Margin = new Padding(0);
            HotSpotsSplitContainer.Name = "HotSpotsSplitContainer";
            HotSpotsSplitContainer.Panel1.Controls.Add(solutionMenuToolStrip);
            HotSpotsSplitContainer.Panel1.Controls.Add(SolutionGrid);
            HotSpotsSplitContainer.Panel2.Controls.Add(hotSpotsMenuToolStrip);
            HotSpotsSplitContainer.Panel2.Controls.Add(Tree);
            HotSpotsSplitContainer.Size = new Size(800, 428);
            HotSpotsSplitContainer.SplitterDistance = 225;
            HotSpotsSplitContainer.SplitterWidth = 5;
            HotSpotsSplitContainer.TabIndex = 2;

            solutionMenuToolStrip.GripStyle = ToolStripGripStyle.Hidden;
            solutionMenuToolStrip.Location = new Point(0, 0);
            solutionMenuToolStrip.Name = "solutionMenuToolStrip";
            solutionMenuToolStrip.RenderMode = ToolStripRenderMode.Professional;
            solutionMenuToolStrip.Size = new Size(225, 25);
            solutionMenuToolStrip.TabIndex = 2;
            solutionMenuToolStrip.Text = "toolStrip1";

            SolutionGrid.AllowColumnActions = true;
            SolutionGrid.AllowDrop = true;
            SolutionGrid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            SolutionGrid.DrawCellBorder = false;
            SolutionGrid.DrawExpander = true;
            SolutionGrid.DrawHighlightedSelectedRow = true;
            SolutionGrid.LeftMargin = 5;
            SolutionGrid.Location = new Point(3, 28);
            SolutionGrid.Name = "SolutionGrid";
            SolutionGrid.ShowColumnHeaders = true;
            SolutionGrid.Size = new Size(219, 397);
            SolutionGrid.TabIndex = 0;
            SolutionGrid.Text = "SolutionGrid";
            SolutionGrid.TreeImagesPrimary = treeImageList;
            SolutionGrid.TreeImagesSecondary = null;
            SolutionGrid.FocusedRowChanged += solutionGrid_FocusedRowChanged;
            SolutionGrid.LayoutUpdated += solutionGrid_LayoutUpdated;
            SolutionGrid.SortOrderChanged += SolutionGrid_SortOrderChanged;
            SolutionGrid.MouseUp += SolutionGrid_MouseUp;

            treeImageList.ImageStream = (ImageListStreamer)resources.GetObject("treeImageList.ImageStream");
            treeImageList.TransparentColor = Color.Transparent;
            treeImageList.Images.SetKeyName(0, "box.png");
            treeImageList.Images.SetKeyName(1, "cog.png");
            treeImageList.Images.SetKeyName(2, "testcog.png");
            treeImageList.Images.SetKeyName(3, "folder.png");
            treeImageList.Images.SetKeyName(4, "document.png");
            treeImageList.Images.SetKeyName(5, "RedX.gif");
            treeImageList.Images.SetKeyName(6, "Yes.gif");
            treeImageList.Images.SetKeyName(7, "greenclock.png");
            treeImageList.Images.SetKeyName(8, "greenQuestion.gif");
            treeImageList.Images.SetKeyName(9, "redclock.png");
            treeImageList.Images.SetKeyName(10, "redQuestion.gif");

            hotSpotsMenuToolStrip.GripStyle = ToolStripGripStyle.Hidden;
            hotSpotsMenuToolStrip.Location = new Point(0, 0);
            hotSpotsMenuToolStrip.Name = "hotSpotsMenuToolStrip";
            hotSpotsMenuToolStrip.RenderMode = ToolStripRenderMode.Professional;
            hotSpotsMenuToolStrip.Size = new Size(570, 25);
            hotSpotsMenuToolStrip.TabIndex = 3;
            hotSpotsMenuToolStrip.Text = "toolStrip1";

            Tree.AllowColumnActions = true;
            Tree.AllowDrop = true;
            Tree.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Tree.DrawCellBorder = true;
            Tree.DrawExpander = false;
            Tree.DrawHighlightedSelectedRow = true;
            Tree.LeftMargin = 5;
            Tree.Location = new Point(4, 28);
            Tree.Name = "Tree";
            Tree.ShowColumnHeaders = true;
            Tree.Size = new Size(564, 397);
            Tree.TabIndex = 1;
            Tree.Text = "treeGrid1";
            Tree.TreeImagesPrimary = treeImageList;
            Tree.TreeImagesSecondary = null;
            Tree.FocusedRowChanged += Tree_FocusedRowChanged;
            Tree.LayoutUpdated += treeOnLayoutUpdated;
            Tree.SortOrderChanged += tree_SortOrderChanged;
            Tree.ScrollBarChanged += tree_ScrollBarChanged;
            Tree.MouseDoubleClick += tree_MouseDoubleClick;
            Tree.MouseUp += tree_MouseUp;

            NotificationLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            NotificationLabel.BackColor = Color.FromArgb(247, 249, 229);
            NotificationLabel.Location = new Point(0, 0);
            NotificationLabel.Margin = new Padding(0);
            NotificationLabel.Name = "NotificationLabel";
            NotificationLabel.Padding = new Padding(3, 3, 0, 0);
            NotificationLabel.Size = new Size(800, 20);
            NotificationLabel.TabIndex = 7;

            Graph.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Graph.BackColor = SystemColors.ControlLight;
            Graph.BorderColor = Color.Black;
            Graph.DrawBorder = false;
            Graph.Location = new Point(3, 20);
            Graph.Name = "Graph";
            Graph.Size = new Size(795, 2);
            Graph.TabIndex = 8;

            AutoScaleMode = AutoScaleMode.Inherit;
            Controls.Add(Graph);
            Controls.Add(NotificationLabel);
            Controls.Add(HotSpotsSplitContainer);
            Name = "HotSpotsWindow";
            Size = new Size(800, 450);
            Load += hotSpotsWindow_Load;
            SizeChanged += hotSpotsWindow_SizeChanged;
            VisibleChanged += hotSpotsWindow_VisibleChanged;
            Layout += hotSpotsWindow_Layout;
            Resize += hotSpotsWindow_Resize;
            HotSpotsSplitContainer.Panel1.ResumeLayout(false);
            HotSpotsSplitContainer.Panel1.PerformLayout();
            HotSpotsSplitContainer.Panel2.ResumeLayout(false);
            HotSpotsSplitContainer.Panel2.PerformLayout();
            HotSpotsSplitContainer.ResumeLayout(false);
            ResumeLayout(false);
        }

        /// <summary>
        /// Status label states. setStatusText and setStatusColor each handle all three and throw on
        /// any other value.
        /// </summary>
        private enum StatusLabelOptionState
        {
            UpToDate,
            OutDated,
            Updating,
        }
    }
}

/*
 * Runs a tool window that shows hot spots: a solution-structure grid on the left, a tree of
 * hot-spot lines on the right, and above them a thin progress graph and a status label. Data
 * arrives through EventRouter events: HotSpotsRefreshEvent binds new rows, while the request,
 * progress and out-of-date events recolour the status label, advance the graph and flag the
 * current rows. User actions send work back out through events: changing focus publishes
 * HotSpotsChangeFocusEvent, and toggling exclusions or scrolling near the end of limited data
 * publishes HotSpotsRequestUpdateEvent. Initialise must run before any progress event, because
 * graphSetPercentage writes into the _progressSections array it creates.
 */
using System;
using System.Collections.Generic;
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
using nCrunch.Client.UI.HotSpots;
using nCrunch.Client.UI.HotSpots.Events;
using nCrunch.Client.UI.HotSpots.Rows;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Settings;
using nCrunch.Core;
using nCrunch.Core.Settings;
using nCrunch.VSAddIn.UI.MenuOptions.HotSpotsWindow;
using nCrunch.VSAddIn.UI.TreeGridControl;
using nCrunch.VSAddIn.UI.TreeGridControl.Columns;

namespace nCrunch.VSAddIn.UI.HotSpots
{
    public partial class HotSpotsWindow : HotSpotsWindowBase, IToolWindowWithMenuOptions, IHotSpotsExportingWindow
    {
        /// <summary>
        /// Wraps the tool strip above the solution grid; its selection state is saved to client
        /// settings by AfterToolMenuOptionSelected.
        /// </summary>
        private readonly HotSpotsSolutionWindowMenuOptions _menuSolutionOptions;
        /// <summary>
        /// Wraps the tool strip above the hot-spots tree; it is saved and restored the same way as
        /// the solution options.
        /// </summary>
        private readonly HotSpotsWindowMenuOptions _menuOptions;
        /// <summary>
        /// Brush for rows excluded from aggregation, rebuilt by bindToColors from the foreground
        /// tinted halfway toward the background, so it follows theme changes.
        /// </summary>
        private Brush _excludedTextBrush;
        /// <summary>
        /// Rows currently bound to Tree; null until the first refresh or ClearData, and the update
        /// and outdated handlers skip their row work while it is null.
        /// </summary>
        private TreeGridRowCollection _hotSpotsRows;
        /// <summary>
        /// True when the last refresh carried only part of the rows; it enables scroll-driven
        /// paging and the "rows out of" status wording.
        /// </summary>
        private bool _dataIsLimited;
        /// <summary>
        /// Set while a request for more rows is pending, so that scrolling does not publish
        /// duplicate requests; hotSpotsRefresh clears it.
        /// </summary>
        private bool _dataIsBeingUpdated;
        /// <summary>
        /// Number of whole tree lines that fit on screen, recomputed on every applyLayout; it sets
        /// the paging threshold and the request size.
        /// </summary>
        private int _nrOfItemsOnScreen;
        /// <summary>
        /// Two graph sections whose values always add up to 100: the done part in green and the
        /// remainder in faded green.
        /// </summary>
        private PieSection[] _progressSections;
        /// <summary>
        /// Row count reported by the last refresh; used only in the limited-data status text.
        /// </summary>
        private int _totalNumberOfRows;
        /// <summary>
        /// Kept so that setStatusColor can repaint the label for the current state when the theme
        /// changes, without the text being rebuilt.
        /// </summary>
        private StatusLabelOptionState _currentState = StatusLabelOptionState.OutDated;
        /// <summary>
        /// States of the status label, each with its own suffix text and colour scheme.
        /// </summary>
        private enum StatusLabelOptionState
        {
            UpToDate,
            OutDated,
            Updating
        }

        /// <summary>
        /// InitializeComponent must come first, because the tool strips it creates are scaled and
        /// then handed to the menu-option wrappers, which fill them later in Initialise.
        /// </summary>
        public HotSpotsWindow()
        {
            InitializeComponent();
            solutionMenuToolStrip.ScaleToolStripToCorrectDpi(this);
            hotSpotsMenuToolStrip.ScaleToolStripToCorrectDpi(this);
            _menuSolutionOptions = new HotSpotsSolutionWindowMenuOptions(solutionMenuToolStrip, this, menuImageList, menuImageListDark);
            _menuOptions = new HotSpotsWindowMenuOptions(hotSpotsMenuToolStrip, this, menuImageList, menuImageListDark);
            // On a scaling change the grids take the new scale before colours are rebound and
            // controls are positioned again, so the layout is measured at the new size.
            EventRouter.SubscribeTo<UiScalingChangedEvent>(_ => {applyLayout(); Tree.UiScaling = UiScaling; SolutionGrid.UiScaling = UiScaling; bindToColors(); setControlPositions();});
            EventRouter.SubscribeTo<UIColorsChangedEvent>(_ => bindToColors());
        }

        /// <summary>
        /// Pale base colour for the out-of-date label; setStatusColor blends it slightly toward the
        /// window background.
        /// </summary>
        private readonly LightweightColor _notificationColor = new LightweightColor(255, 247, 249, 229);

        /// <summary>
        /// Sets up the graph, event subscriptions, empty column bindings, menus, text formats and
        /// colours, all inside one error-handling wrapper.
        /// </summary>
        protected override void Initialise()
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                // The graph starts at 0 percent done and 100 remaining; graphSetPercentage changes
                // these same objects in place.
                _progressSections = new[] { new PieSection(0, LightweightColor.Colors.Green), new PieSection(100, LightweightColor.Colors.FadedGreen) };
                Graph.SetSections(_progressSections);
                Graph.RefreshData();

                EventRouter.SubscribeTo<EngineEnabledEvent>(_ => applyLayout(), EventSubscriptionThread.UIThread);
                // Solution-level exclusion toggles run through the local logger-based wrapper, not
                // ErrorHandler, so a failure is only logged.
                EventRouter.SubscribeTo<HotSpotsToggleInclusionEvent>(_ => doWithExceptionHandling(adjustExclusions));
                // A line exclusion toggle needs no local bookkeeping here and only asks for the
                // data to be recomputed.
                EventRouter.SubscribeTo<HotSpotsToggleLineInclusionEvent>(_ => CallForRefresh());
                EventRouter.SubscribeTo<HotSpotsRequestUpdateEvent>(_ => dataIsBeingUpdated(), EventSubscriptionThread.UIThread);
                EventRouter.SubscribeTo<HotSpotsStartProgressUpdateEvent>(_ => dataIsBeingUpdated(), EventSubscriptionThread.UIThread);
                EventRouter.SubscribeTo<HotSpotsDataIsOutOfDateEvent>(_ => showDataIsOutdated(), EventSubscriptionThread.UIThread);
                EventRouter.SubscribeTo<MainWindowResizeMoveEvent>(_ => applyLayout(), EventSubscriptionThread.UIThread);
                EventRouter.SubscribeTo<UiScalingChangedEvent>(_ => applyLayout(), EventSubscriptionThread.UIThread);
                EventRouter.SubscribeTo<HotSpotsUpdateProgressEvent>(e => graphSetPercentage(e.Progress), EventSubscriptionThread.UIThread, null, 100);

                // Layout runs once before the dummy bindings and again after them, because binding
                // creates the columns and can change the grids' measurements.
                applyLayout();

                //Dummy bindings to initialise column settings on load
                Tree.BindToRows(new TreeGridRowCollection(), typeof (HotSpotsTreeRow));
                SolutionGrid.BindToRows(new TreeGridRowCollection(), typeof (HotSpotsStructureRow));

                applyLayout();

                // The refresh subscription is made only after both grids have columns, so the
                // first real data binds to an initialised layout.
                EventRouter.SubscribeTo<HotSpotsRefreshEvent>(hotSpotsRefresh, EventSubscriptionThread.UIThread);
                // The progress overlay is hosted in WPF (ElementHost); where WPF can't load, the window goes on without it.
                ErrorHandler.DoWithErrorHandling(() => ServiceLocator.Get<LoadingJellybean>().Initialise(Tree, false, null, new ProgressActivityType[1]));

                // The menus are created after the bindings, and the text-format hooks are attached
                // to the columns that the bindings created.
                _menuSolutionOptions.CreateMenuOptions();
                _menuOptions.CreateMenuOptions();
                foreach (var c in SolutionGrid.Columns)
                    c.GetCustomTextFormat += getRowTextColor;
                foreach (var c in Tree.Columns)
                    c.GetCustomTextFormat += getHotSpotsRowTextColor;

                bindToColors();
                setControlPositions();
            });
        }

        /// <summary>
        /// Restores saved column layouts, sort orders, menu selections and splitter position; a
        /// saved layout with no columns is ignored, so the default columns from the dummy bindings
        /// remain.
        /// </summary>
        protected override void ApplySettings()
        {
            var clientSettings = ServiceLocator.Get<ClientSettings>();
            var treeLayout = clientSettings.HotSpotsTreeLayout.Get();
            if (treeLayout != null && treeLayout.Columns.Count > 0)
                Tree.SetTreeLayoutData(treeLayout);

            var solutionTreeLayout = clientSettings.HotSpotsSolutionTreeLayout.Get();
            if (solutionTreeLayout != null && solutionTreeLayout.Columns.Count > 0)
                SolutionGrid.SetTreeLayoutData(solutionTreeLayout);

            Tree.SetTreeSortOrder(clientSettings.HotSpotsTreeSortOrder.Get());
            SolutionGrid.SetTreeSortOrder(clientSettings.HotSpotsSolutionTreeSortOrder.Get());

            var settings = clientSettings.HotSpotsSolutionWindowMenuOptions.Get();
            if (settings != null)
                _menuSolutionOptions.SelectOptionsFromSettings(settings);

            settings = clientSettings.HotSpotsWindowMenuOptions.Get();
            if (settings != null)
                _menuOptions.SelectOptionsFromSettings(settings);

            // The splitter position is persisted through the given client setting, and each move
            // of the splitter reruns applyLayout.
            new SplitterDistanceStorage(HotSpotsSplitContainer, clientSettings.HotSpotsWindowSplitterDistance, 30).OnMoveAction = applyLayout;
            _menuSolutionOptions.ApplySettings();
            _menuOptions.ApplySettings();
        }

        /// <summary>
        /// Builds the label text from the row count and the state suffix, and recolours the label;
        /// for example 500 limited rows out of 2000 while Updating gives "500 rows out of 2000
        /// shown. Data is being updated. ".
        /// </summary>
        private void setStatusText(int numberOfRows, bool limited, StatusLabelOptionState state)
        {
            _currentState = state;
            setStatusColor();

            string add;
            switch (state)
            {
                case StatusLabelOptionState.UpToDate:
                    add = "";
                    break;
                case StatusLabelOptionState.OutDated:
                    add = "Data is out of date, click refresh to update. ";
                    break;
                case StatusLabelOptionState.Updating:
                    add = "Data is being updated. ";
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(state), state, null);
            }

            // The limited form reads _totalNumberOfRows, so callers must update that field before
            // calling; hotSpotsRefresh sets it just before its call.
            if (limited)
                NotificationLabel.Text = $"{numberOfRows} rows out of {_totalNumberOfRows} shown. {add}";
            else
                NotificationLabel.Text = $"{numberOfRows} rows shown. {add}";
        }

        /// <summary>
        /// Up-to-date and updating blend the window background 10 toward green or faded green and
        /// keep the theme foreground; out-of-date uses the fixed pale colour with black text, so it
        /// stays readable on dark themes.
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
                    NotificationLabel.BackColor = Color.FromArgb(new LightweightColor(_notificationColor.ToArgb()).Tint(new LightweightColor(BackColor.ToArgb()), 10).ToArgb());
                    NotificationLabel.ForeColor = Color.Black;
                    break;
                case StatusLabelOptionState.Updating:
                    NotificationLabel.ForeColor = ForeColor;
                    NotificationLabel.BackColor = Color.FromArgb(new LightweightColor(BackColor.ToArgb()).Tint(LightweightColor.Colors.FadedGreen, 10).ToArgb());
                    break;
                default:
                    // The enum has only three states, so this branch is reached only by a value
                    // cast from outside the enum.
                    throw new ArgumentOutOfRangeException(nameof(_currentState), _currentState, null);
            }
        }

        /// <summary>
        /// Resets the graph, then marks every bound row as updating and rebinds so the tree redraws
        /// them; it also sets the pending flag that blocks scroll paging.
        /// </summary>
        private void dataIsBeingUpdated()
        {
            graphSetPercentage(0);

            if (_hotSpotsRows == null)
                return;

            setStatusText(_hotSpotsRows.AllRows.Count, _dataIsLimited, StatusLabelOptionState.Updating);

            // The flag is set on each row, and the rebind that follows is what makes the grid
            // repaint them.
            _hotSpotsRows.AllRows.Cast<HotSpotsTreeRow>().Do(r => r.IsUpdating = true);
            Tree.BindToRows(_hotSpotsRows, typeof (HotSpotsTreeRow));
            _dataIsBeingUpdated = true;
        }

        /// <summary>
        /// Like dataIsBeingUpdated but flags rows as out of date, and leaves the pending-request
        /// flag untouched so paging can still ask for more.
        /// </summary>
        private void showDataIsOutdated()
        {
            graphSetPercentage(0);

            if (_hotSpotsRows == null)
                return;

            setStatusText(_hotSpotsRows.AllRows.Count, _dataIsLimited, StatusLabelOptionState.OutDated);

            _hotSpotsRows.AllRows.Cast<HotSpotsTreeRow>().Do(r => r.IsOutOfDate = true);
            Tree.BindToRows(_hotSpotsRows, typeof (HotSpotsTreeRow));
        }

        /// <summary>
        /// Values are percentages: 30 gives sections of 30 and 70, so the bar always spans the full
        /// width.
        /// </summary>
        private void graphSetPercentage(int percentage)
        {
            _progressSections[0].Value = percentage;
            _progressSections[1].Value = 100 - percentage;
            Graph.RefreshData();
        }

        /// <summary>
        /// Returning null leaves the column's default formatting in place; only excluded rows get
        /// the faded brush.
        /// </summary>
        private TreeGridTextFormat getHotSpotsRowTextColor(TreeGridRow row)
        {
            return ((HotSpotsTreeRow) row).IsExcludedFromAggregation ? new TreeGridTextFormat() { TextBrush = _excludedTextBrush } : null;
        }

        /// <summary>
        /// Toggles line exclusions for the selected tree rows and all their descendants, then
        /// stores the resulting list in the client settings.
        /// </summary>
        public void AdjustLineExclusions()
        {
            doWithExceptionHandling(() =>
            {
                var rows = Tree.GetSelection().Cast<HotSpotsTreeRow>().ToArray();
                if (rows.Length == 0)
                    return;

                var setting = ServiceLocator.Get<ClientSettings>().HotSpotsLineExclusionList;
                // Copied into a new List so that rows can be added and removed before the list is
                // written back.
                var exclusions = setting.Get().ToList();

                // The direction follows the focused row alone: if it is already excluded, every
                // selected row and its subtree is included, otherwise every one is excluded, so a
                // mixed selection ends up uniform.
                if (exclusions.Contains(((HotSpotsTreeRow) Tree.FocusedRow).Id))
                    rows.Do(row => includeLineChildren(row, exclusions));
                else
                    rows.Do(row => excludeLineChildren(row, exclusions));

                // The list is written to the target picked by the share setting and cleared on the
                // other one, so only one target holds exclusions at a time.
                var shareComponents = ServiceLocator.Get<ClientSettings>().ShareHotspotComponentsExcludedByNCrunch.Get();
                ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(setting, new SnapshotSettingsTarget(shareComponents)), new HotSpotsLineExclusions(exclusions.ToArray()));
                ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(setting, new SnapshotSettingsTarget(!shareComponents)), null);
            });
        }

        /// <summary>
        /// Removes this row and then recurses through its children, so including a parent also
        /// includes every line beneath it.
        /// </summary>
        private static void includeLineChildren(HotSpotsTreeRow row, List<string> exclusions)
        {
            exclusions.Remove(row.Id);
            row.ChildRows.Do(r => includeLineChildren((HotSpotsTreeRow)r, exclusions));
        }

        private static void excludeLineChildren(HotSpotsTreeRow row, List<string> exclusions)
        {
            // The Contains check keeps an id from being listed twice when a subtree is excluded
            // again or overlaps another selected row.
            if (!exclusions.Contains(row.Id))
                exclusions.Add(row.Id);
            row.ChildRows.Do(r => excludeLineChildren((HotSpotsTreeRow)r, exclusions));
        }

        /// <summary>
        /// Solution-level counterpart of AdjustLineExclusions: toggles the selected structure rows
        /// and their subtrees, stores the result, and asks for new data.
        /// </summary>
        private void adjustExclusions()
        {
            var rows = getSelectedNodes().ToArray();
            if (rows.Length == 0)
                return;

            var setting = ServiceLocator.Get<ClientSettings>().HotSpotsExclusionList;

            // The settings object is changed in place by includeChildren or excludeChildren and
            // then written back below.
            var exclusions = setting.Get();
            
            // As with lines, the focused row's current state decides whether the whole selection
            // is included or excluded.
            if (exclusions.Contains(((HotSpotsStructureRow) SolutionGrid.FocusedRow).Id))
                rows.Do(row => includeChildren(row, exclusions));
            else
                rows.Do(row => excludeChildren(row, exclusions));

            var shareComponents = ServiceLocator.Get<ClientSettings>().ShareHotspotComponentsExcludedByNCrunch.Get();
            ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(setting, new SnapshotSettingsTarget(shareComponents)), exclusions);
            ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(setting, new SnapshotSettingsTarget(!shareComponents)), null);

            // Exclusions change the aggregated figures, so new data is requested right away; the
            // line variant instead relies on its toggle event to do this.
            CallForRefresh();
        }

        /// <summary>
        /// Asks for as many rows as are currently loaded, so a refresh keeps the same amount of
        /// data; it expects _hotSpotsRows to have been set by a refresh or by ClearData.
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
            exclusions.Add(row.Id);
            row.ChildRows.Do(r => excludeChildren((HotSpotsStructureRow)r, exclusions));
        }

        private IList<HotSpotsStructureRow> getSelectedNodes()
        {
            return SolutionGrid.GetSelection().Cast<HotSpotsStructureRow>().ToList();
        }

        /// <summary>
        /// Logs any exception and swallows it, so a failing handler leaves the window running.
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

        public override string Caption => "NCrunch Hot Spots";

        /// <summary>
        /// Persists both menu selection states each time an option is chosen.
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
        /// Pushes the current theme colours to every control; the split container and graph get the
        /// background tinted 10 toward the foreground, which makes them stand out from the panels.
        /// </summary>
        private void bindToColors()
        {
            var colors = ServiceLocator.Get<ColorCoordinator>();
            var fc = colors.CurrentForegroundColor;
            var bc = colors.CurrentBackgroundColor;
            BackColor = Color.FromArgb(bc.ToArgb());
            ForeColor = Color.FromArgb(fc.ToArgb());
            HotSpotsSplitContainer.BackColor = Graph.BackColor = Color.FromArgb(bc.Tint(fc, 10).ToArgb());
            HotSpotsSplitContainer.ForeColor = HotSpotsSplitContainer.Panel1.ForeColor = HotSpotsSplitContainer.Panel2.ForeColor = solutionMenuToolStrip.ForeColor = hotSpotsMenuToolStrip.ForeColor = NotificationLabel.ForeColor = ForeColor;
            HotSpotsSplitContainer.Panel1.BackColor = HotSpotsSplitContainer.Panel2.BackColor = solutionMenuToolStrip.BackColor = hotSpotsMenuToolStrip.BackColor = BackColor;
            solutionMenuToolStrip.BindColors(fc, bc);
            hotSpotsMenuToolStrip.BindColors(fc, bc);
            Tree.SetColors(fc, bc);
            SolutionGrid.SetColors(fc, bc);
            _menuSolutionOptions.RefreshMenuItemVisibleState();
            _menuOptions.RefreshMenuItemVisibleState();

            // The excluded-text brush is rebuilt here so that rows drawn after a theme change use
            // the new colours.
            _excludedTextBrush = new SolidBrush(Color.FromArgb(fc.Tint(bc, 50).ToArgb()));

            // The label colour depends on both the theme and _currentState, so it is reapplied
            // here instead of waiting for the next status change.
            setStatusColor();
            applyLayout();
        }

        /// <summary>
        /// Binds both grids to empty collections and sets _hotSpotsRows to an empty collection
        /// rather than null, so that later refresh requests ask for zero rows.
        /// </summary>
        protected override void ClearData()
        {
            doWithExceptionHandling(() =>
            {
                SolutionGrid.BindToRows(new TreeGridRowCollection(), typeof (HotSpotsStructureRow));
                Tree.BindToRows(new TreeGridRowCollection(), typeof (HotSpotsTreeRow));
                _totalNumberOfRows = 0;
                _hotSpotsRows = new TreeGridRowCollection(new List<TreeGridRow>());

                setStatusText(0, false, StatusLabelOptionState.UpToDate);

                // Refreshing is disabled until data arrives again.
                ServiceLocator.Get<RefreshMenuOption>().Disable();
            });
        }

        /// <summary>
        /// Applies a completed update: fills the graph, clears the pending flag, binds both grids,
        /// focuses a root row if none is focused, and syncs the status and exclude buttons.
        /// </summary>
        private void hotSpotsRefresh(HotSpotsRefreshEvent refreshEvent)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                graphSetPercentage(100);
                _dataIsBeingUpdated = false;
                _dataIsLimited = refreshEvent.DataIsLimited;
                _hotSpotsRows = refreshEvent.Rows;

                // With limited data this refresh can be the answer to a scroll-driven request from
                // tree_ScrollBarChanged, so the scroll position is kept; otherwise the tree goes
                // back to the top.
                if (!_dataIsLimited)
                    Tree.ScrollToTop();

                Tree.BindToRows(_hotSpotsRows, typeof(HotSpotsTreeRow));
                SolutionGrid.BindToRows(refreshEvent.SolutionRows, typeof(HotSpotsStructureRow));

                // Focusing the first root row gives the exclude button a row to reflect; an empty
                // structure leaves focus empty.
                if ((SolutionGrid.FocusedRow == null) && refreshEvent.SolutionRows.RootRows.Any())
                    SolutionGrid.FocusedRow = refreshEvent.SolutionRows.RootRows.First();

                // Stored before setStatusText, which reads it for the limited-data wording.
                _totalNumberOfRows = refreshEvent.TotalNumberOfRows;

                setStatusText(_hotSpotsRows.AllRows.Count, _dataIsLimited, StatusLabelOptionState.UpToDate);

                adjustExcludeButtonSelectionStatus();
                adjustExcludeLineButtonSelectionStatus();
            });
        }

        private TreeGridTextFormat getRowTextColor(TreeGridRow row)
        {
            return ((HotSpotsStructureRow) row).IsExcludedFromAggregation ? new TreeGridTextFormat() { TextBrush = _excludedTextBrush } : null;
        }

        /// <summary>
        /// The line count is measured before controls are positioned, from the tree height left by
        /// the previous layout.
        /// </summary>
        private void applyLayout()
        {
            determineNumberOfItemsOnScreen();
            setControlPositions();
        }

        private void setControlPositions()
        {
            UiScaling.SuppressHostSizeTranslation(this, () =>
            {
                NotificationLabel.Width = NotificationLabel.Parent.Width;
                // The label height scales with DPI: at a scaling factor of 1.5 it becomes 30
                // pixels.
                NotificationLabel.Height = (int)(20 * ScalingFactor);
                NotificationLabel.Top = 0;

                Graph.Width = Graph.Parent.Width;
                Graph.Height = (int)(2 * ScalingFactor);
                Graph.Top = NotificationLabel.Bottom;

                Tree.Top = Graph.Bottom - (int)(1 * ScalingFactor);
                Tree.Height = Tree.Parent.Height - hotSpotsMenuToolStrip.Height;
                Tree.Width = Tree.Parent.Width;

                // The split container fills everything below the graph; a 450-high window with the
                // graph ending at 22 leaves 428.
                HotSpotsSplitContainer.Top = Graph.Bottom;
                HotSpotsSplitContainer.Left = 0;
                HotSpotsSplitContainer.Width = Width;
                HotSpotsSplitContainer.Height = Height - Graph.Bottom;

                // Both panels are set to the container height minus the tool strip height, and the
                // grids are then fitted inside them below their tool strips.
                Tree.Parent.Height = SolutionGrid.Parent.Height = HotSpotsSplitContainer.Height - hotSpotsMenuToolStrip.Height;

                Tree.FillToParent(solutionMenuToolStrip.Height);
                SolutionGrid.FillToParent(solutionMenuToolStrip.Height);
            });
        }

        /// <summary>
        /// Double-clicking a line publishes a request to open that line's source document.
        /// </summary>
        private void tree_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                var selected = (HotSpotsTreeRow)Tree.FocusedRow;
                if (selected != null)
                    EventRouter.Publish(new JumpToDocumentLineRequestedEvent(selected.Source, selected.LineIndex, 1));
            });
        }

        private void tree_SortOrderChanged(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                SetUserSetting(ServiceLocator.Get<ClientSettings>().HotSpotsTreeSortOrder, Tree.GetTreeSortOrder());
            });
        }

        /// <summary>
        /// Saves the tree's column layout on every change and re-lays out the window, since columns
        /// can change the measurements.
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
        /// Publishes the ids of the selected structure rows, or the focused row's id, or an empty
        /// list, so the tree shows hot spots for that scope; the current rows are then marked as
        /// updating.
        /// </summary>
        private void solutionGrid_FocusedRowChanged(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                adjustExcludeButtonSelectionStatus();
                var selectedSolutionRows = SolutionGrid.SelectedRows.Select(r => r.Id).ToArray();
                if (selectedSolutionRows.Length != 0)
                {
                    EventRouter.Publish(new HotSpotsChangeFocusEvent(selectedSolutionRows));
                }
                else if (SolutionGrid.FocusedRow != null)
                {
                    EventRouter.Publish(new HotSpotsChangeFocusEvent(SolutionGrid.FocusedRow.Id));
                }
                else
                {
                    EventRouter.Publish(new HotSpotsChangeFocusEvent(new String[0]));
                }

                dataIsBeingUpdated();
            });
        }

        /// <summary>
        /// Makes the exclude button's checked state match the focused structure row; with no
        /// focused row the button is left as it is.
        /// </summary>
        private void adjustExcludeButtonSelectionStatus()
        {
            if (SolutionGrid.FocusedRow == null)
                return;

            var excludeButton = ServiceLocator.Get<ExcludeItemMenuOption>();

            excludeButton.IsChecked = ((HotSpotsStructureRow) SolutionGrid.FocusedRow).IsExcludedFromAggregation;
        }

        private void tree_MouseUp(object sender, MouseEventArgs e)
        {
            doWithExceptionHandling(() =>
            {
                if (e.Button == MouseButtons.Right)
                    openLineContextMenu();
            });
        }

        /// <summary>
        /// Builds the context menu for the focused line, adds a separator only when it already has
        /// items, and appends an include or exclude entry chosen from the line exclude button's
        /// state.
        /// </summary>
        private void openLineContextMenu()
        {
            var row = (HotSpotsTreeRow) Tree.FocusedRow;
            if (row == null)
                return;

            var contextMenu = ServiceLocator.Get<IContextualCommandController>().GetContextMenuForContext(new CommandContext().WithObject(new SelectedDocumentLine(row.Source, row.LineIndex)).WithAdjective("selected"), false, UiScaling.GetScalingFactor(this), UiScaling.GetSystemScale());
            var colors = ServiceLocator.Get<ColorCoordinator>();
            contextMenu.BindColors(colors.CurrentForegroundColor, colors.CurrentBackgroundColor);

            if (contextMenu.Items.Count > 0)
                contextMenu.Items.Add(new ToolStripSeparator());

            var excludeButton = ServiceLocator.Get<ExcludeLineItemMenuOption>();
            ToolStripItem newItem;
            if (excludeButton.IsChecked)
            {
                newItem = contextMenu.Items.Add("Include in &Hot Spots metrics", ContextualCommandResources.IncludeInMetrics);
                // Both labels trigger the same toggle, because the direction is decided later from
                // the focused row.
                newItem.Click += (sender, args) => excludeButton.SelectOption();
            }
            else
            {
                newItem = contextMenu.Items.Add("Exclude from &Hot Spots metrics", ContextualCommandResources.ExcludeFromMetrics);
                newItem.Click += (sender, args) => excludeButton.SelectOption();
            }

            contextMenu.Items.Insert(contextMenu.Items.Count - 1, newItem);

            contextMenu.Show(Cursor.Position.X, Cursor.Position.Y);
        }

        /// <summary>
        /// Same construction as openLineContextMenu, but the context objects come from all selected
        /// structure rows and the solution exclude button is used.
        /// </summary>
        private void openContextMenu()
        {
            var contextMenu = ServiceLocator.Get<IContextualCommandController>().GetContextMenuForContext(new CommandContext().WithObjects(getSelectedContextualObjects()).WithAdjective("selected"), false, UiScaling.GetScalingFactor(this), UiScaling.GetSystemScale());
            var colors = ServiceLocator.Get<ColorCoordinator>();
            contextMenu.BindColors(colors.CurrentForegroundColor, colors.CurrentBackgroundColor);
            
            if (contextMenu.Items.Count> 0)
                contextMenu.Items.Add(new ToolStripSeparator());

            var excludeButton = ServiceLocator.Get<ExcludeItemMenuOption>();
            ToolStripItem newItem;
            if (excludeButton.IsChecked)
            {
                newItem = contextMenu.Items.Add("Include in &Hot Spots metrics", ContextualCommandResources.IncludeInMetrics);
                newItem.Click += (sender, args) => excludeButton.SelectOption();
            }
            else
            {
                newItem = contextMenu.Items.Add("Exclude from &Hot Spots metrics", ContextualCommandResources.ExcludeFromMetrics);
                newItem.Click += (sender, args) => excludeButton.SelectOption();
            }

            contextMenu.Items.Insert(contextMenu.Items.Count - 1, newItem);

            contextMenu.Show(Cursor.Position.X, Cursor.Position.Y);
        }

        /// <summary>
        /// Rows with no contextual object are dropped, so the menu is built only from rows that
        /// supply one.
        /// </summary>
        private IList<object> getSelectedContextualObjects()
        {
            return getSelectedNodes().Select(n => n.GetContextualObject()).Where(o => o != null).ToList();
        }

        private void SolutionGrid_MouseUp(object sender, MouseEventArgs e)
        {
            doWithExceptionHandling(() =>
            {
                if (e.Button == MouseButtons.Right)
                    openContextMenu();
            });
        }

        private void Tree_FocusedRowChanged(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() => adjustExcludeLineButtonSelectionStatus());
        }

        /// <summary>
        /// Line-level counterpart of adjustExcludeButtonSelectionStatus, driven by the tree's
        /// focused row.
        /// </summary>
        private void adjustExcludeLineButtonSelectionStatus()
        {
            if (Tree.FocusedRow == null)
                return;

            var excludeButton = ServiceLocator.Get<ExcludeLineItemMenuOption>();

            excludeButton.IsChecked = ((HotSpotsTreeRow)Tree.FocusedRow).IsExcludedFromAggregation;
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
        /// Pages in more rows when data is limited and the scroll position comes within two screens
        /// of the end; the pending flag keeps each approach to the end to one request.
        /// </summary>
        private void tree_ScrollBarChanged(object sender, ScrollBarMovedEventArgs e)
        {
            if (!_dataIsLimited || _dataIsBeingUpdated)
                return;

            // For example, with Maximum 1000 and 30 lines on screen, a request is made once the
            // position passes 940.
            if (e.Position > (e.Maximum - 2*_nrOfItemsOnScreen))
            {
                _dataIsBeingUpdated = true;
                // The request grows by ten screens or 500 rows, whichever is larger: with 30 lines
                // on screen and 1000 rows loaded it asks for 1500.
                EventRouter.Publish(new HotSpotsRequestUpdateEvent(Tree.Rows.AllRows.Count + Math.Max(10*_nrOfItemsOnScreen, 500)));
            }
        }

        private void determineNumberOfItemsOnScreen()
        {
            // Integer division counts only whole lines: a height of 397 with a line height of 18
            // gives 22.
            _nrOfItemsOnScreen = Tree.Height/Tree.LineHeight;
        }

        private void SolutionGrid_SortOrderChanged(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                SetUserSetting(ServiceLocator.Get<ClientSettings>().HotSpotsSolutionTreeSortOrder, SolutionGrid.GetTreeSortOrder());
            });
        }

        /// <summary>
        /// Lets the user choose a CSV target; nothing is written on cancel or when the write-access
        /// check fails.
        /// </summary>
        public void ExportHotSpotsToCsvFile()
        {
            SaveFileDialog.DefaultExt = "csv";
            SaveFileDialog.Filter = "CSV files|*.csv|All files|*.*";

            if (SaveFileDialog.ShowDialog(this) == DialogResult.OK)
            {
                var selectedPath = FilePath.FromAbsolutePath(SaveFileDialog.FileName);
                if (checkForFileWriteAccess(selectedPath))
                    Tree.ExportContentsToCsvFile(selectedPath);
            }
        }

        /// <summary>
        /// Shows an error box and returns false when the file is locked without write access; in
        /// every other case it returns true.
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
        /// Same flow as the CSV export, but with a text filter and the tree's plain-text export.
        /// </summary>
        public void ExportHotSpotsToTextFile()
        {
            SaveFileDialog.DefaultExt = "txt";
            SaveFileDialog.Filter = "Text files|*.txt|All files|*.*";

            if (SaveFileDialog.ShowDialog(this) == DialogResult.OK)
            {
                var selectedPath = FilePath.FromAbsolutePath(SaveFileDialog.FileName);
                if (checkForFileWriteAccess(selectedPath))
                    Tree.ExportContentsToTextFile(selectedPath);
            }
        }
    }
}

/*
 * Shows hot-spot metrics in a Windows Forms tool window with two tree grids. The left split panel
 * holds a solution structure view and the right holds a flat list of method rows, with a status
 * label and a thin progress bar above both. Rows arrive through HotSpotsRefreshEvent, which
 * rebinds both grids, records whether only part of the data was sent and how many rows exist in
 * total, and marks the label up to date. Start-update and request-update events, and focus changes
 * in the structure view, mark rows as updating; an out-of-date event marks them out of date.
 * Exclusion toggles rewrite exclusion lists held in client settings, and scrolling near the end of
 * partial data asks for more rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model.CodeCoverage.UI;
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
using nCrunch.Common.Settings;
using nCrunch.Core;
using nCrunch.Core.Settings;
using nCrunch.VSAddIn.UI.MenuOptions.HotSpotsSolutionWindow;
using nCrunch.VSAddIn.UI.MenuOptions.HotSpotsWindow;
using nCrunch.VSAddIn.UI.TreeGridControl;
using nCrunch.VSAddIn.UI.TreeGridControl.Columns;
using Column = nCrunch.VSAddIn.UI.TreeGridControl.Columns.TreeGridColumn;
using TreeGridRow = nCrunch.Client.UI.TreeGridControl.TreeGridRow;
using Color = System.Drawing.Color;

namespace nCrunch.VSAddIn.UI.HotSpots;

public class HotSpotsWindow : HotSpotsWindowBase, IToolWindowWithMenuOptions, IHotSpotsExportingWindow
{
    /// <summary>
    /// Builds and shows the buttons on the method-list toolstrip; created in the constructor, so it
    /// exists before Initialise and ApplySettings use it.
    /// </summary>
    private readonly HotSpotsWindowMenu _hotSpotWindowMenu;
    /// <summary>
    /// Counterpart menu for the toolstrip above the structure view.
    /// </summary>
    private readonly HotSpotsSolutionWindowMenu _hotSpotsSolutionWindowMenu;

    /// <summary>
    /// Brush for the text of rows excluded from aggregation. It is assigned only in
    /// ApplyNewColours, which creates a new brush on every call.
    /// </summary>
    private Brush _textBrush;
    /// <summary>
    /// Rows currently bound to the method list. It stays null until the first refresh or ClearData,
    /// and the status methods do nothing while it is null.
    /// </summary>
    private TreeGridRowCollection _commonColumnData;
    /// <summary>
    /// True when the last refresh delivered only part of the solution's rows. It enables
    /// incremental loading in HandleScroll and the "out of N" wording in the label.
    /// </summary>
    private bool _dataIsLimited;
    /// <summary>
    /// Stops HandleScroll from publishing further requests while one is outstanding.
    /// UpdateAggregateStatus and HandleScroll set it, and OnHotSpotsRefreshed clears it.
    /// </summary>
    private bool _loadingMore;
    /// <summary>
    /// Number of whole rows the method grid can show, computed as height divided by line height.
    /// For example, 400 px at 20 px per line gives 20.
    /// </summary>
    private int _linesInForcedSizeDisplay;
    /// <summary>
    /// Two sections: index 0 is the finished share and index 1 the remainder. UpdateProgressBar
    /// keeps their values summing to 100.
    /// </summary>
    private PieSection[] _pieSections;
    /// <summary>
    /// Total row count reported by the last refresh; it appears in the label only when the data is
    /// limited.
    /// </summary>
    private int _totalNumberOfRows = 0;
    /// <summary>
    /// Drives the label colour. ApplyNewColours reapplies it, so a theme change keeps the current
    /// state's colouring.
    /// </summary>
    private DataDisplayState _currentState = DataDisplayState.OutDated;
    /// <summary>
    /// Base colour for the out-of-date label background. It is tinted toward the window background
    /// before use.
    /// </summary>
    private readonly LightweightColor _notUpToDateColor = new (255, 247, 249, 229);

    /// <summary>
    /// Initialises a new instance of the <see cref="HotSpotsWindow" /> class.
    /// </summary>
    public HotSpotsWindow()
    {
        // The designer-created controls must exist before the toolstrips are scaled and the menus
        // are built on them.
        InitializeComponent();

        // Both toolstrips are scaled for DPI before the menus add their items.
        _solutionToolStrip.ScaleToolStripToCorrectDpi(this);
        _toolStrip.ScaleToolStripToCorrectDpi(this);

        _hotSpotWindowMenu = new HotSpotsWindowMenu(_toolStrip, this, _imageListLight, _imageListDark);
        _hotSpotsSolutionWindowMenu = new HotSpotsSolutionWindowMenu(_solutionToolStrip, this, _imageListLight, _imageListDark);

        // This colour subscription is made at construction, unlike the data subscriptions, which
        // are made in Initialise.
        EventRouter.SubscribeTo<UIColorsChangedEvent>(ApplyNewColours, EventSubscriptionThread.UIThread, null, 0);
    }

    protected override void Initialise()
        => ErrorHandler.DoWithErrorHandling(() =>
        {
            // The bar starts empty, with 0 finished and 100 remaining.
            _pieSections = new[]
                {
                    new PieSection(0, LightweightColor.Colors.Green),
                    new PieSection(100, LightweightColor.Colors.FadedGreen)
                };
            _horizontalPieGraph.SetSections(_pieSections);
            _horizontalPieGraph.RefreshData();

            // Every handler below is delivered on the UI thread, so the grids and label can be
            // touched directly.
            EventRouter.SubscribeTo<EngineEnabledEvent>(OnEngineEnabled, EventSubscriptionThread.UIThread, null, 0);
            EventRouter.SubscribeTo<HotSpotsToggleInclusionEvent>(HandleToggleHotSpot, EventSubscriptionThread.UIThread, null, 0);
            EventRouter.SubscribeTo<HotSpotsToggleLineInclusionEvent>(HandleToggleLineHotSpot, EventSubscriptionThread.UIThread, null, 0);
            EventRouter.SubscribeTo<HotSpotsRequestUpdateEvent>(HandleRequestUpdate, EventSubscriptionThread.UIThread, null, 0);
            EventRouter.SubscribeTo<HotSpotsStartProgressUpdateEvent>(HandleStartUpdate, EventSubscriptionThread.UIThread, null, 0);
            EventRouter.SubscribeTo<HotSpotsDataIsOutOfDateEvent>(HandleDataIsOutOfDate, EventSubscriptionThread.UIThread, null, 0);
            EventRouter.SubscribeTo<MainWindowResizeMoveEvent>(HandleMainWindowResizeMove, EventSubscriptionThread.UIThread, null, 0);
            EventRouter.SubscribeTo<UiScalingChangedEvent>(HandleUiScalingChanged, EventSubscriptionThread.UIThread, null, 0);
            // Progress events only move the bar; they do not change row status or the label.
            EventRouter.SubscribeTo<HotSpotsUpdateProgressEvent>(e => UpdateProgressBar(e.Progress), EventSubscriptionThread.UIThread, null, 100);

            UpdateForceSizeToFit();

            // Both grids are bound to empty collections of the row type their text-format
            // callbacks will cast to.
            _hotSpotsTreeView.BindToRows(new TreeGridRowCollection(), typeof(HotSpotsTreeRow));
            _hotSpotsStructureView.BindToRows(new TreeGridRowCollection(), typeof(HotSpotsStructureRow));

            UpdateForceSizeToFit();

            // The refresh handler is subscribed only after both grids hold a binding.
            EventRouter.SubscribeTo<HotSpotsRefreshEvent>(OnHotSpotsRefreshed, EventSubscriptionThread.UIThread, null, 0);

            ServiceLocator.Get<LoadingJellybean>().Initialise(_hotSpotsTreeView);

            _hotSpotWindowMenu.Show();
            _hotSpotsSolutionWindowMenu.Show();

            // The two grids use separate callbacks because each casts rows to a different type:
            // structure rows here, method rows below.
            foreach (Column c in _hotSpotsStructureView.Columns)
                c.GetCustomTextFormat += GetTreeTextFormat;
            foreach (Column c in _hotSpotsTreeView.Columns)
                c.GetCustomTextFormat += GetCommonTreeTextFormat;

            // Positions the label, bar and split container from the current size and scaling
            // factor.
            ArrangeControls();
        }, null);

    protected override void ApplySettings()
    {
        // Restores persisted layout, sort order, menu selections and splitter position into the
        // controls.
        ClientSettings settings = ServiceLocator.Get<ClientSettings>();

        TreeGridLayoutData tgl = settings.HotSpotsTreeLayout.Get();
        if (tgl != null)
        {
            // A stored layout with no columns is ignored, so the grid keeps the columns it already
            // has.
            if (tgl.Columns.Count > 0)
                _hotSpotsTreeView.SetTreeLayoutData(tgl);
        }

        TreeGridLayoutData structureTreeGridLayout = settings.HotSpotsSolutionTreeLayout.Get();
        if (structureTreeGridLayout != null)
        {
            if (structureTreeGridLayout.Columns.Count > 0)
                _hotSpotsStructureView.SetTreeLayoutData(structureTreeGridLayout);
        }

        // Sort orders are applied without a null check, unlike layouts and menu options.
        _hotSpotsTreeView.SetTreeSortOrder(settings.HotSpotsTreeSortOrder.Get());
        _hotSpotsStructureView.SetTreeSortOrder(settings.HotSpotsSolutionTreeSortOrder.Get());

        Dictionary<string, bool> activeStructureOptionsList = settings.HotSpotsSolutionWindowMenuOptions.Get();
        if (activeStructureOptionsList != null)
            _hotSpotsSolutionWindowMenu.SelectOptionsFromSettings(activeStructureOptionsList);

        Dictionary<string, bool> activeOptionsList = settings.HotSpotsWindowMenuOptions.Get();
        if (activeOptionsList != null)
            _hotSpotWindowMenu.SelectOptionsFromSettings(activeOptionsList);

        // The storage object is not kept in a field. Whenever the splitter moves, its move action
        // recomputes the visible line count.
        SplitterDistanceStorage highlightRuleStorage = new (_splitContainer, settings.HotSpotsWindowSplitterDistance, 30)
            { OnMoveAction = UpdateForceSizeToFit };

        // Menu settings are applied after their selections are restored from the stored
        // dictionaries.
        _hotSpotWindowMenu.ApplySettings();
        _hotSpotsSolutionWindowMenu.ApplySettings();
    }

    private void ApplyNewColours(UIColorsChangedEvent e)
    {
        ApplyNewColours();
    }

    private void OnEngineEnabled(EngineEnabledEvent e)
        => UpdateForceSizeToFit();

    /// <summary>
    /// Uses the local wrapper, which logs any exception from AdjustExclusions instead of letting it
    /// escape the event.
    /// </summary>
    private void HandleToggleHotSpot(HotSpotsToggleInclusionEvent e)
        => DoWithErrorHandling(AdjustExclusions);

    /// <summary>
    /// This handler only asks for fresh data; the line exclusion list itself is rewritten by
    /// AdjustLineExclusions.
    /// </summary>
    private void HandleToggleLineHotSpot(HotSpotsToggleLineInclusionEvent e)
        => CallForRefresh();

    private void HandleRequestUpdate(HotSpotsRequestUpdateEvent e)
        => UpdateAggregateStatus();

    private void HandleMainWindowResizeMove(MainWindowResizeMoveEvent e)
        => UpdateForceSizeToFit();

    private void HandleUiScalingChanged(UiScalingChangedEvent e)
        => UpdateForceSizeToFit();

    /// <summary>
    /// Records the state, recolours the label, then builds its text. For example, 500 lines with
    /// more true, a total of 12000 and OutDated gives "Showing latest 500 methods out of 12000 in
    /// solution | Click Refresh to Update".
    /// </summary>
    private void UpdateAggregateLabel(int aggregateLines, bool more, DataDisplayState displayState)
    {
        _currentState = displayState;
        UpdateColorOfRefreshLabelBasedOnCurrentState();

        string caption;
        switch (displayState)
        {
            case DataDisplayState.UpToDate:
                caption = "";
                break;
            case DataDisplayState.OutDated:
                caption = " | Click Refresh to Update";
                break;
            case DataDisplayState.Updating:
                caption = " | Updating...";
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(displayState), displayState, null);
        }

        // _totalNumberOfRows is read here, so callers that change it must set it before calling
        // this method.
        _hotSpotsAggregateLabel.Text = more
                                           ? $"Showing latest {aggregateLines} methods out of {_totalNumberOfRows} in solution{caption}"
                                           : $"Showing latest {aggregateLines} methods as tracked in solution{caption}";
    }

    /// <summary>
    /// Colours the label for each state. Up to date tints the background toward green, updating
    /// tints it toward faded green, and out of date tints the fixed base colour toward the
    /// background and uses black text.
    /// </summary>
    private void UpdateColorOfRefreshLabelBasedOnCurrentState()
    {
        switch (_currentState)
        {
            case DataDisplayState.UpToDate:
                _hotSpotsAggregateLabel.ForeColor = ForeColor;
                _hotSpotsAggregateLabel.BackColor = Color.FromArgb(new LightweightColor(BackColor.ToArgb()).Tint(LightweightColor.Colors.Green, 10).ToArgb());
                break;
            case DataDisplayState.OutDated:
                _hotSpotsAggregateLabel.BackColor = Color.FromArgb(new LightweightColor(_notUpToDateColor.ToArgb()).Tint(new LightweightColor(BackColor.ToArgb()), 10).ToArgb());
                _hotSpotsAggregateLabel.ForeColor = Color.Black;
                break;
            case DataDisplayState.Updating:
                _hotSpotsAggregateLabel.ForeColor = ForeColor;
                _hotSpotsAggregateLabel.BackColor = Color.FromArgb(new LightweightColor(BackColor.ToArgb()).Tint(LightweightColor.Colors.FadedGreen, 10).ToArgb());
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(_currentState), _currentState, null);
        }
    }

    private void HandleDataIsOutOfDate(HotSpotsDataIsOutOfDateEvent _)
        => UpdateAggregateStatusYellow();

    private void HandleStartUpdate(HotSpotsStartProgressUpdateEvent e)
        => UpdateAggregateStatus();

    /// <summary>
    /// Resets the bar to 0 and marks every row as Updating. It then rebinds the same collection so
    /// the grid shows the new status.
    /// </summary>
    private void UpdateAggregateStatus()
    {
        UpdateProgressBar(0);
        if (_commonColumnData != null)
        {
            UpdateAggregateLabel(_commonColumnData.AllRows.Count,
                _dataIsLimited,
                DataDisplayState.Updating);
            _commonColumnData.AllRows.Cast<HotSpotsTreeRow>().Do(r => r.AggregationStatus = AggregationStatus.Updating);
            _hotSpotsTreeView.BindToRows(_commonColumnData, typeof(HotSpotsTreeRow));
            // Setting this blocks scroll-triggered requests until the next refresh arrives.
            _loadingMore = true;
        }
    }

    /// <summary>
    /// Same as UpdateAggregateStatus but marks rows OutOfDate, and it leaves _loadingMore
    /// unchanged.
    /// </summary>
    private void UpdateAggregateStatusYellow()
    {
        UpdateProgressBar(0);
        if (_commonColumnData != null)
        {
            UpdateAggregateLabel(_commonColumnData.AllRows.Count,
                _dataIsLimited,
                DataDisplayState.OutDated);
            _commonColumnData.AllRows.Cast<HotSpotsTreeRow>().Do(r => r.AggregationStatus = AggregationStatus.OutOfDate);
            _hotSpotsTreeView.BindToRows(_commonColumnData, typeof(HotSpotsTreeRow));
        }
    }

    /// <summary>
    /// Expects progress from 0 to 100. For example, 35 gives sections of 35 and 65; values outside
    /// that range are not clamped.
    /// </summary>
    private void UpdateProgressBar(int progress)
    {
        _pieSections[0].Value = progress;
        _pieSections[1].Value = 100 - progress;
        _horizontalPieGraph.RefreshData();
    }

    /// <summary>
    /// Gives excluded structure rows the dimmed text brush; every other row gets null.
    /// </summary>
    private TreeGridTextFormat GetTreeTextFormat(TreeGridRow row)
        => ((HotSpotsStructureRow)row).IsExcludedFromAggregation
               ? new TreeGridTextFormat { TextBrush = _textBrush }
               : null;

    /// <summary>
    /// Toggles the selected method rows and all their descendants in the line exclusion list. The
    /// focused row sets the direction: if its id is already excluded, the selected subtrees are
    /// removed from the list, otherwise they are added.
    /// </summary>
    public void AdjustLineExclusions() =>
        DoWithErrorHandling(() =>
        {
            HotSpotsTreeRow[] rows = _hotSpotsTreeView.GetSelection().Cast<HotSpotsTreeRow>().ToArray();
            if (rows.Length == 0) return;
            NonComponentSetting<HotSpotsLineExclusions> hotSpotsLineExclusionListSetting = ServiceLocator.Get<ClientSettings>().HotSpotsLineExclusionList;
            List<string> exclusions = hotSpotsLineExclusionListSetting.Get().ToList();

            // For example, with the focused row excluded and A (children A1, A2) and B selected,
            // the ids of A, A1, A2 and B are removed.
            if (exclusions.Contains(((HotSpotsTreeRow)_hotSpotsTreeView.FocusedRow).Id))
                rows.Do(r => DeepRemoveChildExclusions(r, exclusions));
            else
                rows.Do(r => DeepInsertChildExclusions(r, exclusions));

            bool shareExcludedComponentsWithNCrunch = ServiceLocator.Get<ClientSettings>().ShareHotspotComponentsExcludedByNCrunch.Get();

            // The list is written to the snapshot target picked by the sharing flag, and the other
            // target is set to null. The list is therefore stored under only one of them.
            ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(hotSpotsLineExclusionListSetting, new SnapshotSettingsTarget(shareExcludedComponentsWithNCrunch)), new HotSpotsLineExclusions(exclusions.ToArray()));
            ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(hotSpotsLineExclusionListSetting, new SnapshotSettingsTarget(!shareExcludedComponentsWithNCrunch)), null);
        });

    /// <summary>
    /// The request carries the number of rows now held. Because this window also handles the event,
    /// publishing it marks the rows as Updating.
    /// </summary>
    public void CallForRefresh()
        => EventRouter.Publish(new HotSpotsRequestUpdateEvent(_commonColumnData.AllRows.Count));

    /// <summary>
    /// Walks the subtree depth first. List.Remove drops one occurrence, which is enough because the
    /// insert counterpart never adds an id twice.
    /// </summary>
    private void DeepRemoveChildExclusions(HotSpotsTreeRow currentRow, List<string> exclusions)
    {
        exclusions.Remove(currentRow.Id);
        currentRow.ChildRows.Do(cr => DeepRemoveChildExclusions((HotSpotsTreeRow)cr, exclusions));
    }

    private void DeepInsertChildExclusions(HotSpotsTreeRow currentRow, List<string> exclusions)
    {
        // An id already in the list is not added a second time.
        if (!exclusions.Contains(currentRow.Id))
            exclusions.Add(currentRow.Id);
        // Children are visited after the parent, depth first.
        currentRow.ChildRows.Do(cr => DeepInsertChildExclusions((HotSpotsTreeRow)cr, exclusions));
    }

    /// <summary>
    /// Does the same toggle as AdjustLineExclusions, but for structure rows and the
    /// HotSpotsExclusions setting. The object returned by Get is changed in place and then written
    /// back. It ends by requesting a refresh.
    /// </summary>
    private void AdjustExclusions()
    {
        HotSpotsStructureRow[] rows = GetSelectedRows().ToArray();
        if (rows.Length == 0) return;
        HotSpotsExclusions exclusions = ServiceLocator.Get<ClientSettings>().HotSpotsExclusionList.Get();

        // The focused structure row decides whether the selected subtrees are included or
        // excluded.
        if (exclusions.Contains(((HotSpotsStructureRow)_hotSpotsStructureView.FocusedRow).Id))
            rows.Do(r => DeepRemoveChildExclusions(r, exclusions));
        else
            rows.Do(r => DeepInsertChildExclusions(r, exclusions));

        bool shareExcludedComponentsWithNCrunch = ServiceLocator.Get<ClientSettings>().ShareHotspotComponentsExcludedByNCrunch.Get();

        ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(ServiceLocator.Get<ClientSettings>().HotSpotsExclusionList, new SnapshotSettingsTarget(shareExcludedComponentsWithNCrunch)), exclusions);
        ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(ServiceLocator.Get<ClientSettings>().HotSpotsExclusionList, new SnapshotSettingsTarget(!shareExcludedComponentsWithNCrunch)), null);

        CallForRefresh();
    }

    private void DeepRemoveChildExclusions(HotSpotsStructureRow currentRow, HotSpotsExclusions exclusions)
    {
        exclusions.Remove(currentRow.Id);
        currentRow.ChildRows.Do(cr => DeepRemoveChildExclusions((HotSpotsStructureRow)cr, exclusions));
    }

    /// <summary>
    /// Adds each id in the subtree without checking whether it is already present.
    /// </summary>
    private void DeepInsertChildExclusions(HotSpotsStructureRow currentRow, HotSpotsExclusions exclusions)
    {
        exclusions.Add(currentRow.Id);
        currentRow.ChildRows.Do(cr => DeepInsertChildExclusions((HotSpotsStructureRow)cr, exclusions));
    }

    private IList<HotSpotsStructureRow> GetSelectedRows()
        => _hotSpotsStructureView.GetSelection().Cast<HotSpotsStructureRow>().ToList();

    public override string Caption
        => "Hot Spots Metrics";

    /// <summary>
    /// Catches every exception and logs it through IErrorHandler rather than rethrowing. It is used
    /// for the handlers that do not go through ErrorHandler.DoWithErrorHandling.
    /// </summary>
    private static void DoWithErrorHandling(Action method)
    {
        try
        {
            method();
        }
        catch (Exception ex)
        {
            ServiceLocator.Get<IErrorHandler>().LogException(ex);
        }
    }

    /// <summary>
    /// Saves the selection state of both menus whenever any menu option changes.
    /// </summary>
    public void AfterToolMenuOptionSelected()
    {
        SetUserSetting(ServiceLocator.Get<ClientSettings>().HotSpotsWindowMenuOptions, _hotSpotWindowMenu.GetSelectionState());
        SetUserSetting(ServiceLocator.Get<ClientSettings>().HotSpotsSolutionWindowMenuOptions, _hotSpotsSolutionWindowMenu.GetSelectionState());
    }

    public Control GetControl()
        => this;

    /// <summary>
    /// The locals keep their names as written: `background` holds the coordinator's foreground
    /// colour and `foreground` its background colour. So BackColor comes from
    /// CurrentBackgroundColor and ForeColor from CurrentForegroundColor.
    /// </summary>
    private void ApplyNewColours()
    {
        var colors = ServiceLocator.Get<ColorCoordinator>();
        LightweightColor background = colors.CurrentForegroundColor;
        LightweightColor foreground = colors.CurrentBackgroundColor;
        BackColor = Color.FromArgb(foreground.ToArgb());
        ForeColor = Color.FromArgb(background.ToArgb());
        // The bar and the splitter gap use a colour tinted 10 from the window background toward
        // its text colour.
        var separatorBackgroundColor = foreground.Tint(background, 10);
        _horizontalPieGraph.BackColor = Color.FromArgb(separatorBackgroundColor.ToArgb());
        _splitContainer.BackColor = Color.FromArgb(separatorBackgroundColor.ToArgb());
        _splitContainer.Panel1.BackColor = _splitContainer.Panel2.BackColor = _toolStrip.BackColor = _solutionToolStrip.BackColor = BackColor;
        _splitContainer.ForeColor = _splitContainer.Panel1.ForeColor = _splitContainer.Panel2.ForeColor = _toolStrip.ForeColor = _solutionToolStrip.ForeColor = _hotSpotsAggregateLabel.ForeColor = ForeColor;
        _toolStrip.BindColors(background, foreground);
        _solutionToolStrip.BindColors(background, foreground);
        _hotSpotsTreeView.SetColors(background, foreground);
        _hotSpotsStructureView.SetColors(background, foreground);

        _hotSpotWindowMenu.RefreshMenuItemVisibleState();
        _hotSpotsSolutionWindowMenu.RefreshMenuItemVisibleState();
        // The excluded-row brush is tinted halfway, by 50, between the two colours, which dims the
        // text.
        _textBrush = new SolidBrush(Color.FromArgb(background.Tint(foreground, 50).ToArgb()));
        // Reapplies the state colouring, which would otherwise be overwritten by the ForeColor
        // assignment above.
        UpdateColorOfRefreshLabelBasedOnCurrentState();
        UpdateForceSizeToFit();
    }

    /// <summary>
    /// Empties both grids and resets the count. It replaces the row collection with an empty one,
    /// so later status updates and refresh requests work on zero rows.
    /// </summary>
    protected override void ClearData() =>
        DoWithErrorHandling(() =>
        {
            _hotSpotsStructureView.BindToRows(new TreeGridRowCollection(), typeof(HotSpotsStructureRow));
            _hotSpotsTreeView.BindToRows(new TreeGridRowCollection(), typeof(HotSpotsTreeRow));
            _totalNumberOfRows = 0;
            _commonColumnData = new TreeGridRowCollection(new List<TreeGridRow>());
            // With 0 lines and no more data, the label reads "Showing latest 0 methods as tracked
            // in solution".
            UpdateAggregateLabel(0, false, DataDisplayState.UpToDate);
            ServiceLocator.Get<RefreshMenuOption>().Disable();
        });

    /// <summary>
    /// Applies a new data set: fills the bar, clears the load-more guard, rebinds both grids and
    /// marks the label up to date.
    /// </summary>
    private void OnHotSpotsRefreshed(HotSpotsRefreshEvent e) =>
        ErrorHandler.DoWithErrorHandling(() =>
        {
            UpdateProgressBar(100);
            _loadingMore = false;
            _dataIsLimited = e.DataIsLimited;
            _commonColumnData = e.Rows;
            // With limited data, this refresh may answer a scroll-triggered request from
            // HandleScroll, so the scroll position is kept; only a full data set scrolls back to
            // the top.
            if (!_dataIsLimited)
                _hotSpotsTreeView.ScrollToTop();

            _hotSpotsTreeView.BindToRows(_commonColumnData, typeof(HotSpotsTreeRow));
            _hotSpotsStructureView.BindToRows(e.SolutionRows, typeof(HotSpotsStructureRow));
            // Focuses the first root row when nothing is focused, so the exclusion checkbox and
            // focus events have a row to use.
            if (_hotSpotsStructureView.FocusedRow == null && e.SolutionRows.RootRows.Any())
                _hotSpotsStructureView.FocusedRow = e.SolutionRows.RootRows.First();
            // The total is stored before the label is built so the "out of N" figure is current.
            _totalNumberOfRows = e.TotalNumberOfRows;
            UpdateAggregateLabel(_commonColumnData.AllRows.Count, _dataIsLimited, DataDisplayState.UpToDate);
            // Updates both exclusion checkboxes to match the newly focused rows' exclusion status.
            UpdateExcludedColumnVisible();
            UpdateExcludedLineChecked();
        }, null);

    /// <summary>
    /// Only recomputes how many rows fit in the method grid, which HandleScroll uses.
    /// </summary>
    private void UpdateForceSizeToFit()
    {
        UpdateLinesInDisplay();
    }

    /// <summary>
    /// Stacks the label at the top, the bar under it and the split container below. For example, a
    /// scaling factor of 1.5 gives a 30 px label and a 3 px bar, so the split container starts at
    /// 33.
    /// </summary>
    private void ArrangeControls()
    {
        _hotSpotsAggregateLabel.Width = _hotSpotsAggregateLabel.Parent.Width;
        _hotSpotsAggregateLabel.Height = (int)(20d * ScalingFactor);
        _hotSpotsAggregateLabel.Top = 0;
        _horizontalPieGraph.Width = _horizontalPieGraph.Parent.Width;
        _horizontalPieGraph.Height = (int)(2d * ScalingFactor);
        _horizontalPieGraph.Top = _hotSpotsAggregateLabel.Bottom;
        _hotSpotsTreeView.Top = _horizontalPieGraph.Bottom - (int)ScalingFactor;
        _hotSpotsTreeView.Height = _hotSpotsTreeView.Parent.Height - _toolStrip.Height;
        _hotSpotsTreeView.Width = _hotSpotsTreeView.Parent.Width;
        _splitContainer.Top = _horizontalPieGraph.Bottom;
        _splitContainer.Left = 0;
        _splitContainer.Width = Width;
        _splitContainer.Height = Height - _horizontalPieGraph.Bottom;
        // The grids are finally sized by FillToParent, using the height of the toolstrip, after
        // the explicit values set above.
        _hotSpotsTreeView.FillToParent(_solutionToolStrip.Height);
        _hotSpotsStructureView.FillToParent(_solutionToolStrip.Height);
    }

    private void _hotSpotsTreeView_MouseDoubleClick(object sender, MouseEventArgs e)
    {
        ErrorHandler.DoWithErrorHandling(() =>
        {
            // A double click with no focused row does nothing; otherwise it asks for a jump to
            // that row's source line.
            HotSpotsTreeRow fr = (HotSpotsTreeRow)_hotSpotsTreeView.FocusedRow;

            if (fr != null)
                EventRouter.Publish(
                    new JumpToDocumentLineRequestedEvent(fr.Source, fr.LineIndex, JumpMethod.DoubleClick));
        }, null);
    }

    /// <summary>
    /// Saves the new sort order as a user setting every time it changes.
    /// </summary>
    private void _hotSpotsTreeView_SortOrderChanged(object sender, EventArgs e)
    {
        ErrorHandler.DoWithErrorHandling(() =>
            SetUserSetting(ServiceLocator.Get<ClientSettings>().HotSpotsTreeSortOrder, _hotSpotsTreeView.GetTreeSortOrder()), null);
    }

    /// <summary>
    /// Saves the column layout and recomputes the visible line count, since a layout change can
    /// alter the row area.
    /// </summary>
    private void _hotSpotsTreeView_LayoutUpdated(object sender, EventArgs e)
    {
        ErrorHandler.DoWithErrorHandling(() =>
        {
            SetUserSetting(ServiceLocator.Get<ClientSettings>().HotSpotsTreeLayout, _hotSpotsTreeView.GetTreeLayoutData());
            UpdateForceSizeToFit();
        }, null);
    }

    /// <summary>
    /// The layout, resize, size, visibility and load handlers all recompute the visible line count.
    /// </summary>
    private void HotSpotsWindow_Layout(object sender, LayoutEventArgs e)
    {
        ErrorHandler.DoWithErrorHandling(UpdateForceSizeToFit, null);
    }

    private void HotSpotsWindow_Resize(object sender, EventArgs e)
    {
        ErrorHandler.DoWithErrorHandling(UpdateForceSizeToFit, null);
    }

    /// <summary>
    /// Saves the structure view's column layout and recomputes the visible line count.
    /// </summary>
    private void _hotspotsStructureView_LayoutUpdated(object sender, EventArgs e)
    {
        ErrorHandler.DoWithErrorHandling(() =>
        {
            SetUserSetting(ServiceLocator.Get<ClientSettings>().HotSpotsSolutionTreeLayout, _hotSpotsStructureView.GetTreeLayoutData());
            UpdateForceSizeToFit();
        }, null);
    }

    private void OnSizeChanged(object sender, EventArgs e)
    {
        ErrorHandler.DoWithErrorHandling(UpdateForceSizeToFit, null);
    }

    /// <summary>
    /// Publishes the ids of the selected structure rows. If none are selected it publishes the
    /// focused row's id, and if none is focused an empty array. It then marks the method rows as
    /// Updating, which also blocks load-more until the next refresh.
    /// </summary>
    private void _hotSpotsStructureView_FocusedRowChanged(object sender, EventArgs e)
    {
        ErrorHandler.DoWithErrorHandling(() =>
        {
            UpdateExcludedColumnVisible();
            var currentRows = _hotSpotsStructureView.SelectedRows.Select(r => r.Id).ToArray();
            if (currentRows.Length > 0)
                EventRouter.Publish(new HotSpotsChangeFocusEvent(currentRows));
            else if (_hotSpotsStructureView.FocusedRow != null)
                EventRouter.Publish(new HotSpotsChangeFocusEvent(new[] { _hotSpotsStructureView.FocusedRow.Id }));
            else
                EventRouter.Publish(new HotSpotsChangeFocusEvent(new string[0]));

            UpdateAggregateStatus();
        }, null);
    }

    /// <summary>
    /// Nothing changes when no structure row is focused.
    /// </summary>
    private void UpdateExcludedColumnVisible()
    {
        if (_hotSpotsStructureView.FocusedRow == null)
            return;

        ServiceLocator.Get<ExcludeItemMenuOption>().IsChecked = ((HotSpotsStructureRow)_hotSpotsStructureView.FocusedRow).IsExcludedFromAggregation;
    }

    /// <summary>
    /// Only a right-button release opens the context menu.
    /// </summary>
    private void _hotSpotsTreeView_MouseUpRow(object sender, MouseEventArgs e)
        => DoWithErrorHandling(() =>
        {
            if (e.Button == MouseButtons.Right)
                ShowTreeContextMenu();
        });

    /// <summary>
    /// Builds the contextual menu for the focused row's document line, adds a separator if it
    /// already has items, then adds one toggle item. Its text comes from the option's checked
    /// state, and both texts call the same SelectOption.
    /// </summary>
    private void ShowTreeContextMenu()
    {
        HotSpotsTreeRow row = (HotSpotsTreeRow)_hotSpotsTreeView.FocusedRow;
        ContextMenuStrip menu = ServiceLocator.Get<IContextualCommandController>().GetContextMenuForContext(
            new CommandContext().WithObject(new SelectedDocumentLine(row.Source, row.LineIndex)).WithAdjective("HotSpots"),
            false,
            UiScaling.GetScalingFactor(this),
            UiScaling.GetSystemDpi());
        var colors = ServiceLocator.Get<ColorCoordinator>();
        menu.BindColors(colors.CurrentForegroundColor, colors.CurrentBackgroundColor);
        // The separator is added only when the menu has items.
        if (menu.Items.Count > 0)
            menu.Items.Add(new ToolStripSeparator());

        var excludeLineOption = ServiceLocator.Get<ExcludeLineItemMenuOption>();
        ToolStripItem item;
        if (excludeLineOption.IsChecked)
        {
            item = menu.Items.Add("Include in Metrics", ContextualCommandResources.IncludeInMetrics);
            item.Click += (s, a) => excludeLineOption.SelectOption();
        }
        else
        {
            item = menu.Items.Add("Exclude from Metrics", ContextualCommandResources.ExcludeFromMetrics);
            item.Click += (s, a) => excludeLineOption.SelectOption();
        }

        menu.Items.Insert(menu.Items.Count - 1, item);
        menu.Show(Cursor.Position.X, Cursor.Position.Y);
    }

    /// <summary>
    /// Same as the method-list menu, but the context objects are the backing sources of the
    /// selected structure rows.
    /// </summary>
    private void ShowStructureContextMenu()
    {
        ContextMenuStrip menu = ServiceLocator.Get<IContextualCommandController>().GetContextMenuForContext(
            new CommandContext().WithObjects<object>(GetSelectedBackingSources()).WithAdjective("HotSpots"),
            false,
            UiScaling.GetScalingFactor(this),
            UiScaling.GetSystemDpi());
        var colors = ServiceLocator.Get<ColorCoordinator>();
        menu.BindColors(colors.CurrentForegroundColor, colors.CurrentBackgroundColor);
        if (menu.Items.Count > 0)
            menu.Items.Add(new ToolStripSeparator());

        var excludeItemOption = ServiceLocator.Get<ExcludeItemMenuOption>();
        ToolStripItem item;
        if (excludeItemOption.IsChecked)
        {
            item = menu.Items.Add("Include in Metrics", ContextualCommandResources.IncludeInMetrics);
            item.Click += (s, a) => excludeItemOption.SelectOption();
        }
        else
        {
            item = menu.Items.Add("Exclude from Metrics", ContextualCommandResources.ExcludeFromMetrics);
            item.Click += (s, a) => excludeItemOption.SelectOption();
        }

        menu.Items.Insert(menu.Items.Count - 1, item);
        menu.Show(Cursor.Position.X, Cursor.Position.Y);
    }

    /// <summary>
    /// Rows without a backing source are dropped, so the context may hold fewer objects than there
    /// are selected rows.
    /// </summary>
    private IList<object> GetSelectedBackingSources()
        => GetSelectedRows().Select(r => (object)r.BackingSource).Where(o => o != null).ToList();

    /// <summary>
    /// Only a right-button release opens the structure context menu.
    /// </summary>
    private void _hotspotsStructureView_MouseUp(object sender, MouseEventArgs e)
        => DoWithErrorHandling(() =>
        {
            if (e.Button == MouseButtons.Right)
                ShowStructureContextMenu();
        });

    /// <summary>
    /// Keeps the line exclusion checkbox in step with the focused method row.
    /// </summary>
    private void _hotSpotsTreeView_FocusedRowChanged(object sender, EventArgs e)
    {
        ErrorHandler.DoWithErrorHandling(UpdateExcludedLineChecked, null);
    }

    /// <summary>
    /// Nothing changes when no method row is focused.
    /// </summary>
    private void UpdateExcludedLineChecked()
    {
        if (_hotSpotsTreeView.FocusedRow == null)
            return;

        ServiceLocator.Get<ExcludeLineItemMenuOption>().IsChecked = ((HotSpotsTreeRow)_hotSpotsTreeView.FocusedRow).IsExcludedFromAggregation;
    }

    private void OnVisibleChanged(object sender, EventArgs e)
    {
        ErrorHandler.DoWithErrorHandling(UpdateForceSizeToFit, null);
    }

    private void HandleControlSizeChanged(object sender, EventArgs e)
    {
        ErrorHandler.DoWithErrorHandling(UpdateForceSizeToFit, null);
    }

    /// <summary>
    /// Requests more rows when the scroll position comes within two screens of the maximum. For
    /// example, with 20 visible lines and a maximum of 1000, it fires past 960 and asks for the
    /// current count plus max(200, 500), which is current plus 500.
    /// </summary>
    private void HandleScroll(object sender, ScrollBarMovedEventArgs e)
    {
        // Only partial data can grow, and an outstanding request blocks another.
        if (!_dataIsLimited || _loadingMore)
            return;

        if (e.Position > e.Maximum - 2 * _linesInForcedSizeDisplay)
        {
            _loadingMore = true;
            // With 60 visible lines the increment is max(600, 500), which is 600.
            EventRouter.Publish(new HotSpotsRequestUpdateEvent(_hotSpotsTreeView.Rows.AllRows.Count + Math.Max(10 * _linesInForcedSizeDisplay, 500)));
        }
    }

    /// <summary>
    /// Integer division drops a partial last row.
    /// </summary>
    private void UpdateLinesInDisplay()
    {
        _linesInForcedSizeDisplay = _hotSpotsTreeView.Height / _hotSpotsTreeView.LineHeight;
    }

    /// <summary>
    /// Saves the structure view's sort order as a user setting every time it changes.
    /// </summary>
    private void _hotspotsStructureView_SortOrderChanged(object sender, EventArgs e)
    {
        ErrorHandler.DoWithErrorHandling(() =>
            SetUserSetting(ServiceLocator.Get<ClientSettings>().HotSpotsSolutionTreeSortOrder, _hotSpotsStructureView.GetTreeSortOrder()), null);
    }

    /// <summary>
    /// Gives excluded method rows the dimmed text brush; every other row gets null.
    /// </summary>
    private TreeGridTextFormat GetCommonTreeTextFormat(TreeGridRow row)
        => ((HotSpotsTreeRow)row).IsExcludedFromAggregation
               ? new TreeGridTextFormat { TextBrush = _textBrush }
               : null;

    /// <summary>
    /// CSV and text export share one dialog, so each export sets its extension and filter before
    /// showing it.
    /// </summary>
    public void ExportHotSpotsToCsvFile()
    {
        _saveFileDialog.DefaultExt = "*.csv";
        _saveFileDialog.Filter = "Csv files|*.csv";

        if (_saveFileDialog.ShowDialog(this) == DialogResult.OK)
        {
            var export = FilePath.FromAbsolutePath(_saveFileDialog.FileName);
            // A cancelled dialog or a locked file ends the export without writing anything.
            if (!IsExportFileNotLocked(export))
                return;
            _hotSpotsTreeView.ExportContentsToCsvFile(export);
        }
    }

    /// <summary>
    /// Shows an error box and returns false when the chosen file is locked with no write access;
    /// otherwise it returns true.
    /// </summary>
    private bool IsExportFileNotLocked(FilePath filePath)
    {
        if (filePath.IsLockedWithNoWriteAccess())
        {
            System.Windows.Forms.MessageBox.Show("Cannot export the CSV file. Another process is using the file ", "Exporting Failure", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Saves the method grid's contents as a text file; it follows the same steps as CSV export.
    /// </summary>
    public void ExportHotSpotsToTextFile()
    {
        _saveFileDialog.DefaultExt = "*.txt";
        _saveFileDialog.Filter = "Text file|*.txt";

        if (_saveFileDialog.ShowDialog(this) == DialogResult.OK)
        {
            var export = FilePath.FromAbsolutePath(_saveFileDialog.FileName);
            if (!IsExportFileNotLocked(export))
                return;
            _hotSpotsTreeView.ExportContentsToTextFile(export);
        }
    }

    /// <summary>
    /// Disposes the component container that owns the image lists before the base cleanup.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Each state selects both the label's caption suffix and its colouring.
    /// </summary>
    private enum DataDisplayState
    {
        UpToDate,
        OutDated,
        Updating
    }

    #region Component Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
        components = new Container();
        ComponentResourceManager resources = new (typeof(HotSpotsWindow));
        _imageListLight = new ImageList(components);
        _imageListDark = new ImageList(components);
        _splitContainer = new SplitContainer();
        _solutionToolStrip = new ToolStrip();
        _hotSpotsStructureView = new TreeGrid();
        _imagesSmall = new ImageList(components);
        _toolStrip = new ToolStrip();
        _hotSpotsTreeView = new TreeGrid();
        _hotSpotsAggregateLabel = new Label();
        _horizontalPieGraph = new HorizontalPieGraph();
        _saveFileDialog = new SaveFileDialog();
        _splitContainer.Panel1.SuspendLayout();
        _splitContainer.Panel2.SuspendLayout();
        _splitContainer.SuspendLayout();
        SuspendLayout();
        // 
        // _imageListLight
        // 
        _imageListLight.ImageStream = (ImageListStreamer)resources.GetObject("icons.ImageStream");
        _imageListLight.TransparentColor = Color.Transparent;
        _imageListLight.Images.SetKeyName(0, "icons.bmp");
        _imageListLight.Images.SetKeyName(1, "showBehind.bmp");
        _imageListLight.Images.SetKeyName(2, "excludeSolution.bmp");
        _imageListLight.Images.SetKeyName(3, "groupByMethod.bmp");
        _imageListLight.Images.SetKeyName(4, "exclude.bmp");
        _imageListLight.Images.SetKeyName(5, "exclude_checked.bmp");
        _imageListLight.Images.SetKeyName(6, "refresh.bmp");
        _imageListLight.Images.SetKeyName(7, "export.bmp");
        _imageListLight.Images.SetKeyName(8, "options.bmp");
        // 
        // _imageListDark
        // 
        _imageListDark.ImageStream = (ImageListStreamer)resources.GetObject("_imageListDark.ImageStream");
        _imageListDark.TransparentColor = Color.Transparent;
        _imageListDark.Images.SetKeyName(0, "icons.bmp");
        _imageListDark.Images.SetKeyName(1, "showBehind_DarkMode.bmp");
        _imageListDark.Images.SetKeyName(2, "excludeSolution_DarkMode.bmp");
        _imageListDark.Images.SetKeyName(3, "groupByMethod_DarkMode2.bmp");
        _imageListDark.Images.SetKeyName(4, "exclude_DarkMode.bmp");
        _imageListDark.Images.SetKeyName(5, "exclude_checked_DarkMode.bmp");
        _imageListDark.Images.SetKeyName(6, "refresh.bmp");
        _imageListDark.Images.SetKeyName(7, "export_DarkMode.bmp");
        _imageListDark.Images.SetKeyName(8, "options.bmp");
        // 
        // _splitContainer
        // 
        _splitContainer.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        _splitContainer.BackColor = SystemColors.ControlLight;
        _splitContainer.Location = new Point(0, 22);
        _splitContainer.Margin = new Padding(0);
        _splitContainer.Name = "_splitContainer";
        // 
        // _splitContainer.Panel1
        // 
        _splitContainer.Panel1.Controls.Add(_solutionToolStrip);
        _splitContainer.Panel1.Controls.Add(_hotSpotsStructureView);
        // 
        // _splitContainer.Panel2
        // 
        _splitContainer.Panel2.Controls.Add(_toolStrip);
        _splitContainer.Panel2.Controls.Add(_hotSpotsTreeView);
        _splitContainer.Size = new Size(800, 428);
        _splitContainer.SplitterDistance = 225;
        _splitContainer.SplitterWidth = 5;
        _splitContainer.TabIndex = 2;
        // 
        // _solutionToolStrip
        // 
        _solutionToolStrip.GripStyle = ToolStripGripStyle.Hidden;
        _solutionToolStrip.Location = new Point(0, 0);
        _solutionToolStrip.Name = "_solutionToolStrip";
        _solutionToolStrip.RenderMode = ToolStripRenderMode.Professional;
        _solutionToolStrip.Size = new Size(225, 25);
        _solutionToolStrip.TabIndex = 2;
        _solutionToolStrip.Text = "toolStrip1";
        // 
        // _hotSpotsStructureView
        // 
        _hotSpotsStructureView.AllowColumnActions = true;
        _hotSpotsStructureView.AllowDrop = true;
        _hotSpotsStructureView.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        _hotSpotsStructureView.DrawCellBorder = false;
        _hotSpotsStructureView.DrawExpander = true;
        _hotSpotsStructureView.DrawHighlightedSelectedRow = true;
        _hotSpotsStructureView.LeftMargin = 5;
        _hotSpotsStructureView.Location = new Point(3, 28);
        _hotSpotsStructureView.Name = "_hotSpotsStructureView";
        _hotSpotsStructureView.ShowColumnHeaders = true;
        _hotSpotsStructureView.Size = new Size(219, 397);
        _hotSpotsStructureView.TabIndex = 0;
        _hotSpotsStructureView.Text = "_hotSpotsStructureView";
        _hotSpotsStructureView.TreeImagesPrimary = _imagesSmall;
        _hotSpotsStructureView.TreeImagesSecondary = null;
        _hotSpotsStructureView.FocusedRowChanged += _hotSpotsStructureView_FocusedRowChanged;
        _hotSpotsStructureView.LayoutUpdated += _hotspotsStructureView_LayoutUpdated;
        _hotSpotsStructureView.SortOrderChanged += _hotspotsStructureView_SortOrderChanged;
        _hotSpotsStructureView.MouseUp += _hotspotsStructureView_MouseUp;
        // 
        // _imagesSmall
        // 
        _imagesSmall.ImageStream = (ImageListStreamer)resources.GetObject("_imagesSmall.ImageStream");
        _imagesSmall.TransparentColor = Color.Transparent;
        _imagesSmall.Images.SetKeyName(0, "icons.bmp");
        _imagesSmall.Images.SetKeyName(1, "cross2.bmp");
        _imagesSmall.Images.SetKeyName(2, "refresh.bmp");
        _imagesSmall.Images.SetKeyName(3, "target.jpg");
        _imagesSmall.Images.SetKeyName(4, "text.jpg");
        _imagesSmall.Images.SetKeyName(5, "csv.jpg");
        _imagesSmall.Images.SetKeyName(6, "options.bmp");
        _imagesSmall.Images.SetKeyName(7, "clock.jpg");
        _imagesSmall.Images.SetKeyName(8, "calculate.jpg");
        _imagesSmall.Images.SetKeyName(9, "image9");
        _imagesSmall.Images.SetKeyName(10, "image10");
        // 
        // _toolStrip
        // 
        _toolStrip.GripStyle = ToolStripGripStyle.Hidden;
        _toolStrip.Location = new Point(0, 0);
        _toolStrip.Name = "_toolStrip";
        _toolStrip.RenderMode = ToolStripRenderMode.Professional;
        _toolStrip.Size = new Size(570, 25);
        _toolStrip.TabIndex = 3;
        _toolStrip.Text = "toolStrip1";
        // 
        // _hotSpotsTreeView
        // 
        _hotSpotsTreeView.AllowColumnActions = true;
        _hotSpotsTreeView.AllowDrop = true;
        _hotSpotsTreeView.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        _hotSpotsTreeView.DrawCellBorder = true;
        _hotSpotsTreeView.DrawExpander = false;
        _hotSpotsTreeView.DrawHighlightedSelectedRow = true;
        _hotSpotsTreeView.LeftMargin = 5;
        _hotSpotsTreeView.Location = new Point(4, 28);
        _hotSpotsTreeView.Name = "_hotSpotsTreeView";
        _hotSpotsTreeView.ShowColumnHeaders = true;
        _hotSpotsTreeView.Size = new Size(564, 397);
        _hotSpotsTreeView.TabIndex = 1;
        _hotSpotsTreeView.Text = "_hotSpotsTreeView";
        _hotSpotsTreeView.TreeImagesPrimary = _imagesSmall;
        _hotSpotsTreeView.TreeImagesSecondary = null;
        _hotSpotsTreeView.FocusedRowChanged += _hotSpotsTreeView_FocusedRowChanged;
        _hotSpotsTreeView.LayoutUpdated += _hotSpotsTreeView_LayoutUpdated;
        _hotSpotsTreeView.SortOrderChanged += _hotSpotsTreeView_SortOrderChanged;
        _hotSpotsTreeView.ScrollBarChanged += HandleScroll;
        _hotSpotsTreeView.MouseDoubleClick += _hotSpotsTreeView_MouseDoubleClick;
        _hotSpotsTreeView.MouseUp += _hotSpotsTreeView_MouseUpRow;
        // 
        // _hotSpotsAggregateLabel
        // 
        _hotSpotsAggregateLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        _hotSpotsAggregateLabel.BackColor = Color.FromArgb(247, 249, 229);
        _hotSpotsAggregateLabel.Location = new Point(0, 0);
        _hotSpotsAggregateLabel.Margin = new Padding(0);
        _hotSpotsAggregateLabel.Name = "_hotSpotsAggregateLabel";
        _hotSpotsAggregateLabel.Padding = new Padding(3, 3, 0, 0);
        _hotSpotsAggregateLabel.Size = new Size(800, 20);
        _hotSpotsAggregateLabel.TabIndex = 7;
        // 
        // _horizontalPieGraph
        // 
        _horizontalPieGraph.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        _horizontalPieGraph.BackColor = SystemColors.ControlLight;
        _horizontalPieGraph.BorderColor = Color.Black;
        _horizontalPieGraph.DrawBorder = false;
        _horizontalPieGraph.Location = new Point(3, 20);
        _horizontalPieGraph.Name = "_horizontalPieGraph";
        _horizontalPieGraph.Size = new Size(795, 2);
        _horizontalPieGraph.TabIndex = 8;
        // 
        // HotSpotsWindow
        // 
        AutoScaleMode = AutoScaleMode.Inherit;
        Controls.Add(_horizontalPieGraph);
        Controls.Add(_hotSpotsAggregateLabel);
        Controls.Add(_splitContainer);
        Name = "HotSpotsWindow";
        Size = new Size(800, 450);
        Load += HandleControlSizeChanged;
        SizeChanged += OnSizeChanged;
        VisibleChanged += OnVisibleChanged;
        Layout += HotSpotsWindow_Layout;
        Resize += HotSpotsWindow_Resize;
        _splitContainer.Panel1.ResumeLayout(false);
        _splitContainer.Panel1.PerformLayout();
        _splitContainer.Panel2.ResumeLayout(false);
        _splitContainer.Panel2.PerformLayout();
        _splitContainer.ResumeLayout(false);
        ResumeLayout(false);
    }

    /// <summary>
    /// Owns the image lists created with it; Dispose releases it.
    /// </summary>
    private IContainer components;
    private ImageList _imageListLight;
    private ImageList _imageListDark;
    private SplitContainer _splitContainer;
    /// <summary>
    /// Method list in the right split panel, drawn with cell borders and no expanders.
    /// </summary>
    private TreeGrid _hotSpotsTreeView;
    /// <summary>
    /// Solution structure tree in the left split panel, drawn with expanders.
    /// </summary>
    private TreeGrid _hotSpotsStructureView;
    private ImageList _imagesSmall;
    private ToolStrip _solutionToolStrip;
    private ToolStrip _toolStrip;
    private Label _hotSpotsAggregateLabel;
    private HorizontalPieGraph _horizontalPieGraph;
    private SaveFileDialog _saveFileDialog;

    #endregion
}

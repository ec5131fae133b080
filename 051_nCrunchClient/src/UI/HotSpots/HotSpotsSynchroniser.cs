/*
 * Keeps the hot-spots window in step with the client model. The constructor subscribes to model,
 * setting and window events. Each handler either marks the data as stale, passes a new option to
 * the row generators and rebuilds, or republishes the cached rows. CreateUpdateEvent builds the
 * solution rows and then builds the line rows from them. Three flags, shared by all handlers,
 * track staleness, whether any data was ever produced, and whether a stale notice has gone out.
 */
namespace nCrunch.Client.UI.HotSpots;

using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Settings;
using nCrunch.Client.UI.DataAwareSynchronisation;
using nCrunch.Client.UI.HotSpots.Events;
using nCrunch.Client.UI.HotSpots.Rows;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Events;
using nCrunch.Core.Settings;
using System;

public class HotSpotsSynchroniser : DataAwareWindowSynchroniser
{
    /// <summary>
    /// Builds the solution tree rows; its SolutionRowCollection is an input to the line rows, so it
    /// must be rebuilt first.
    /// </summary>
    private readonly HotSpotsSolutionRowsGenerator _hotSpotsSolutionRowsGenerator;
    private readonly HotSpotsLineRowsGenerator _hotSpotsLineRowsGenerator;
    /// <summary>
    /// Line rows from the last rebuild; they are kept so that reopening the window or changing
    /// expansion can republish them without a rebuild.
    /// </summary>
    private TreeGridControl.TreeGridRowCollection _hotSpotsRowCollection;
    /// <summary>
    /// Becomes true only once a rebuild yields at least one solution row and one line row; until
    /// then, any change while the window is open forces a rebuild.
    /// </summary>
    private bool _initialRefreshCompleted;
    /// <summary>
    /// Set when a stale notice is published, and cleared by each rebuild and by rowExpansion; while
    /// it is set, DataIsOutDated publishes no further notice.
    /// </summary>
    private bool _refreshNotificationSend;

    /// <summary>
    /// Starts true, is set by changes while the window is closed, and is cleared at the start of
    /// each rebuild; it travels as StillRequiresRefresh.
    /// </summary>
    private bool _dataRequiresUpdate = true;

    public HotSpotsSynchroniser(UIState uiState) : base(uiState) {
        _hotSpotsSolutionRowsGenerator = new HotSpotsSolutionRowsGenerator();

        var hotSpotsProgressUpdater = new HotSpotsProgressUpdater();
        _hotSpotsLineRowsGenerator = new HotSpotsLineRowsGenerator(hotSpotsProgressUpdater);

        #region Events

        EventRouter.SubscribeTo<ComponentsAddedEvent>(e => DataIsOutDated());

        EventRouter.SubscribeTo<ComponentRemovedEvent>(e => DataIsOutDated());

        EventRouter.SubscribeTo<TestDataUpdatedEvent>(e => DataIsOutDated());

        // Each setting subscription is filtered by that setting's id; a sort-order change rebuilds
        // without resetting the row limit.
        EventRouter.SubscribeTo<SettingValueChangedEvent>(e => RefreshData(), ServiceLocator.Get<ClientSettings>().HotSpotsTreeSortOrder.Id);

        EventRouter.SubscribeTo<SettingValueChangedEvent>(e => RefreshData(), ServiceLocator.Get<ClientSettings>().HotSpotsSolutionTreeSortOrder.Id);

        EventRouter.SubscribeTo<SettingValueChangedEvent>(e =>showTestProjectsSettingChanged(),
            ServiceLocator.Get<ClientSettings>().HotSpotsTreeShowTestProjects.Id);

        // Toggling excluded components rebuilds with the row limit reset to 1000.
        EventRouter.SubscribeTo<SettingValueChangedEvent>(e => refreshDataWithRowCountReset(),
            ServiceLocator.Get<ClientSettings>().HotSpotsTreeShowExcludedComponents.Id);

        EventRouter.SubscribeTo<HotSpotsRequestUpdateEvent>(e => refreshDataWithRowCountReset(e.RowCount));

        EventRouter.SubscribeTo<HotSpotsSetRowExpansionEvent>(rowExpansion);

        EventRouter.SubscribeTo<CoverageFilterChangedEvent>(coverageFilterChanged);

        EventRouter.SubscribeTo<HotSpotsChangeFocusEvent>(structureFocusEvent);

        #endregion
    }

    protected override bool RequiresClientModelAligned
    {
        get { return true; }
    }

    /// <summary>
    /// Raises the limit to at least 1000: a request for 500 rows sets 1000, while a request for
    /// 2500 sets 2500.
    /// </summary>
    private void refreshDataWithRowCountReset(int rowCount = 1000) {
        _hotSpotsLineRowsGenerator.MaximumRowCount = Math.Max(rowCount, 1000);
        RefreshData();
    }

    /// <summary>
    /// On reopening after a successful refresh, the cached rows are republished and not rebuilt.
    /// Both collections must exist before they can be sent. Changes made while the window was
    /// closed are then announced as stale data.
    /// </summary>
    protected override void AfterWindowOpenedAction()
    {
        if (!_initialRefreshCompleted)
        {
            RefreshData();
        }
        else
        {
            if (_hotSpotsSolutionRowsGenerator.SolutionRowCollection != null && _hotSpotsRowCollection != null)
                EventRouter.Publish(createHotSpotsRefreshEvent());

            // Each rebuild clears this flag, so only a change recorded while the window was closed
            // leaves it set here.
            if (_dataRequiresUpdate)
            {
                _refreshNotificationSend = true;
                EventRouter.Publish(new HotSpotsDataIsOutOfDateEvent());
            }
        }
    }

    /// <summary>
    /// Stores the focused row ids for the line generator, then rebuilds with the limit back at
    /// 1000.
    /// </summary>
    private void structureFocusEvent(HotSpotsChangeFocusEvent hotSpotsChangeFocusEvent) {
        _hotSpotsLineRowsGenerator.SelectedRowIds = hotSpotsChangeFocusEvent.SelectedRowIds;
        refreshDataWithRowCountReset();
    }

    private void showTestProjectsSettingChanged() {
        // Both generators get the same value, so the solution tree and the line rows treat test
        // projects alike.
        _hotSpotsLineRowsGenerator.ShowTestProjects = ServiceLocator.Get<ClientSettings>().HotSpotsTreeShowTestProjects.Get();
        _hotSpotsSolutionRowsGenerator.ShowTestProjects = ServiceLocator.Get<ClientSettings>().HotSpotsTreeShowTestProjects.Get();

        refreshDataWithRowCountReset();
    }

    private void rowExpansion(HotSpotsSetRowExpansionEvent e) {
        // The override holds for this one solution rebuild and is then cleared; the line rows are
        // not rebuilt, and the cached ones go out with the new tree.
        _hotSpotsSolutionRowsGenerator.RowExpansionOverride = e.IsExpanded;
        _hotSpotsSolutionRowsGenerator.CreateSolutionData();
        _hotSpotsSolutionRowsGenerator.RowExpansionOverride = null;
        _refreshNotificationSend = false;
        EventRouter.Publish(createHotSpotsRefreshEvent());
    }

    /// <summary>
    /// While the window is closed, the data is only marked as requiring an update. Until the first refresh yields data, any change
    /// triggers a rebuild. After that, at most one stale notice is sent until the next refresh
    /// clears the flag.
    /// </summary>
    public void DataIsOutDated() {
        if (!WindowIsOpen)
            _dataRequiresUpdate = true;
        else if (WindowIsOpen && !_initialRefreshCompleted)
            RefreshData();
        else if (WindowIsOpen && !_refreshNotificationSend)
        {
            // The flag is set before publishing, so later changes stay silent until the next
            // rebuild clears it.
            _refreshNotificationSend = true;
            EventRouter.Publish(new HotSpotsDataIsOutOfDateEvent());
        }
    }

    private void coverageFilterChanged(CoverageFilterChangedEvent e)  {
        _hotSpotsLineRowsGenerator.ShowCoverageForTheseTests = e.TestsToTarget;
        RefreshData();
    }

    protected override RoutedEvent CreateUpdateEvent() {
        // Cleared first, so the event built below reports the data as current.
        _dataRequiresUpdate = false;
        _hotSpotsSolutionRowsGenerator.CreateSolutionData();

        // Sort directives come from the sort-order setting and are mapped to HotSpotsTreeRow
        // columns.
        _hotSpotsRowCollection = _hotSpotsLineRowsGenerator.CreateHotSpotsData(
            ServiceLocator.Get<ClientSettings>().HotSpotsTreeSortOrder.Get().GetDataSortDirectives(typeof (HotSpotsTreeRow)),
            _hotSpotsSolutionRowsGenerator.SolutionRowCollection);
        _hotSpotsSolutionRowsGenerator.RowExpansionOverride = null;

        // With no solution rows or no line rows, the flag stays false, so the next change or
        // reopening rebuilds again.
        if(_hotSpotsSolutionRowsGenerator.SolutionRowCollection.AllRows.Count > 0 &&
            _hotSpotsRowCollection.AllRows.Count > 0)
            _initialRefreshCompleted = true;

        _refreshNotificationSend = false;

        return createHotSpotsRefreshEvent();
    }

    /// <summary>
    /// Wraps the current rows and generator state in a refresh event preserialized for the primary
    /// lane.
    /// </summary>
    private SharedEvent createHotSpotsRefreshEvent() {
        return ServiceLocator.Get<IEventPreserializer>().PreserializeEventForPrimaryLane(
            new HotSpotsRefreshEvent(
                _hotSpotsRowCollection,
                _hotSpotsSolutionRowsGenerator.SolutionRowCollection,
                _hotSpotsLineRowsGenerator.DataIsLimited,
                _hotSpotsLineRowsGenerator.TotalNumberOfRows,
                _dataRequiresUpdate));
    }
}

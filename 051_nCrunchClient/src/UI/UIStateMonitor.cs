/*
 * Tracks the latest UI settings from events and packs them into a UIState on request. The
 * constructor subscribes through EventRouter to window open and close events and to colour, filter
 * and grouping events. Each handler overwrites its field, so GetUIState reflects whichever events
 * arrived last. Before any event arrives, the filters are an empty array, the grouping is null and
 * the colours hold their default value.
 */
using System.Collections.Generic;
using nCrunch.Client.UI.DataAwareSynchronisation;
using nCrunch.Client.UI.TestTree;
using nCrunch.Client.UI.TestTree.GroupingStrategies;
using nCrunch.Common.EventPiping;
using nCrunch.Core;

namespace nCrunch.Client.UI
{
    public class UIStateMonitor
    {
        private LightweightColor _currentForegroundColor;
        private LightweightColor _currentBackgroundColor;
        private Dictionary<string, OpenDataAwareWindowState> _openDataAwareWindowStateBySynchroniserId = new Dictionary<string, OpenDataAwareWindowState>();
        private TestTreeUIFilter[] _testTreeDataFilters = new TestTreeUIFilter[0];
        private TestTreeGroupingStrategy _testTreeGroupingStrategy;

        public UIStateMonitor()
        {
            EventRouter.SubscribeTo<DataAwareWindowOpenedEvent>( dataAwareWindowOpened );
            EventRouter.SubscribeTo<DataAwareWindowClosedEvent>( dataAwareWindowClosed );
            EventRouter.SubscribeTo<UIColorsChangedEvent>( uiColorsChanged );
            EventRouter.SubscribeTo<TestTreeFiltersChangedEvent>( e => _testTreeDataFilters = e.TestFilters );
            EventRouter.SubscribeTo<TestTreeGroupingChangedEvent>( e => _testTreeGroupingStrategy = e.NewStrategy );
        }

        private void uiColorsChanged( UIColorsChangedEvent e )
        {
            _currentForegroundColor = e.NewForegroundColor;
            _currentBackgroundColor = e.NewBackgroundColor;
        }

        private void dataAwareWindowOpened( DataAwareWindowOpenedEvent e )
        {
            // Indexer assignment replaces any state already held for the key, so a second open
            // event for the same key starts a fresh state instead of throwing.
            _openDataAwareWindowStateBySynchroniserId[e.Key] = new OpenDataAwareWindowState( e.Key );
        }

        private void dataAwareWindowClosed( DataAwareWindowClosedEvent e )
        {
            // Close events for keys that were never opened are ignored.
            if ( _openDataAwareWindowStateBySynchroniserId.ContainsKey( e.Key ) )
                _openDataAwareWindowStateBySynchroniserId.Remove( e.Key );
        }

        public UIState GetUIState()
        {
            // Passes the live dictionary, so the returned UIState shares it, and later open and
            // close events change the dictionary that UIState holds.
            return new UIState( _openDataAwareWindowStateBySynchroniserId, _currentForegroundColor, _currentBackgroundColor, _testTreeDataFilters, _testTreeGroupingStrategy );
        }
    }
}

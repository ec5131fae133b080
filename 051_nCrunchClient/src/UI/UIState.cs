/*
 * A serializable snapshot of client UI settings: open data-aware windows keyed by synchroniser id,
 * foreground and background colours, test tree filters and test tree grouping. The grouping
 * strategy is kept inside a SerializableTestTreeGroupingStrategy and unwrapped on read. The other
 * values are stored as passed, with no copy made of the dictionary or the array.
 */
using System;
using System.Collections.Generic;
using nCrunch.Client.UI.TestTree;
using nCrunch.Client.UI.TestTree.GroupingStrategies;
using nCrunch.Core;

namespace nCrunch.Client.UI
{
    [Serializable]
    public class UIState
    {
        private readonly SerializableTestTreeGroupingStrategy _testTreeGroupingStrategy;

        public UIState( Dictionary<string, OpenDataAwareWindowState> openDataAwareWindowStateBySynchroniserId, LightweightColor foregroundColor, LightweightColor backgroundColor, TestTreeUIFilter[] testTreeDataFilters, TestTreeGroupingStrategy testTreeGroupingStrategy )
        {
            OpenDataAwareWindowStateBySynchroniserId = openDataAwareWindowStateBySynchroniserId;
            ForegroundColor = foregroundColor;
            BackgroundColor = backgroundColor;
            TestTreeDataFilters = testTreeDataFilters;
            // The wrapper is created even when the strategy passed in is null. The getter below
            // returns null only if the wrapper field itself is null.
            _testTreeGroupingStrategy = new SerializableTestTreeGroupingStrategy( testTreeGroupingStrategy );
        }

        public Dictionary<string, OpenDataAwareWindowState> OpenDataAwareWindowStateBySynchroniserId { get; private set; }
        public LightweightColor ForegroundColor { get; private set; }
        public LightweightColor BackgroundColor { get; private set; }
        public TestTreeUIFilter[] TestTreeDataFilters { get; private set; }
        public TestTreeGroupingStrategy TestTreeGroupingStrategy => _testTreeGroupingStrategy?.GroupingStrategy;
    }
}

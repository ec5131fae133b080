/*
 * The serializable base row for the hot spots tree. It holds a display name that only subclasses
 * can set, an exclusion flag shown as a column that is hidden by default, and a virtual contextual
 * object that is null unless a subclass overrides it.
 */
using System;
using nCrunch.Client.Settings;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.Core.Settings;

namespace nCrunch.Client.UI.HotSpots
{
    [Serializable]
    public class HotSpotsStructureRow : TreeGridRow
    {
        private string _name;
        private readonly bool _isExcludedFromAggregation;

        public HotSpotsStructureRow(string id)
            : base(id)
        {
            // The flag is computed once here from the HotSpotsExclusionList setting using the row
            // id, so later changes to that setting do not update existing rows.
            _isExcludedFromAggregation = ServiceLocator.Get<ClientSettings>().HotSpotsExclusionList.Get().Contains(id);
        }

        [DisplayAsString(100)]
        public string Name
        {
            get { return _name; }
            protected set { _name = value; }
        }

        [DisplayAsString(300, 7)]
        [Title("Is Excluded From Aggregation")]
        [InvisibleByDefault]
        public bool IsExcludedFromAggregation
        {
            get { return _isExcludedFromAggregation; }
        }

        public virtual object GetContextualObject()
        {
            return null;
        }
    }
}

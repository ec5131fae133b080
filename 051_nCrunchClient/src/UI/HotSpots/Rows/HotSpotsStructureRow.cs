/*
 * Base for the structure tree rows: a display name, plus a flag saying whether the row's id is on
 * the exclusion list.
 */
namespace nCrunch.Client.UI.HotSpots.Rows;

using nCrunch.Client.Settings;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.Core.Settings;
using System;

[Serializable]
public class HotSpotsStructureRow : TreeGridRow
{
    [DisplayAsString(100, 0)]
    public string Name { get; protected set; }

    [Title("Is Excluded From Aggregation")]
    [DisplayAsString(300, 7)]
    [InvisibleByDefault]
    public bool IsExcludedFromAggregation { get; }

    public HotSpotsStructureRow(string id) : base(id) {
        // Read once at construction from the setting, so rows built before a later change keep the
        // old flag.
        IsExcludedFromAggregation = ServiceLocator.Get<ClientSettings>().HotSpotsExclusionList.Get().Contains(id);
    }

    public virtual object GetContextualObject()
    {
        return null;
    }
}

namespace nCrunch.Core.RuntimeDataInspection
{
    /// <summary>
    /// Tells whether a requested frame index counts over the filtered or the unfiltered flat frame
    /// list.
    /// </summary>
    public enum RdiRequestedScopeFrameIndexKind
    {
        IsFlatAndFiltered,
        IsFlatAndUnfiltered,
        /// <summary>
        /// A flat index, answered with the nearest frame that passes the filters.
        /// </summary>
        NearestFlatFilteredScopeFrameIndex,

        // Other names callers use for the same kinds.
        Filtered = IsFlatAndFiltered,
        IsFilteredIndex = IsFlatAndFiltered,
        Flat = IsFlatAndUnfiltered
    }
}

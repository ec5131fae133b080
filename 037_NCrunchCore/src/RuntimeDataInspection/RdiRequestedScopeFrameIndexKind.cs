namespace nCrunch.Core.RuntimeDataInspection
{
    /// <summary>
    /// Tells whether a requested frame index counts over the filtered or the unfiltered flat frame
    /// list.
    /// </summary>
    public enum RdiRequestedScopeFrameIndexKind
    {
        IsFlatAndFiltered,
        IsFlatAndUnfiltered
    }
}

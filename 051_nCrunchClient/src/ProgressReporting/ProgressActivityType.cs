/*
 * Categories of progress activity; Building, Testing, GetPostBuildRDIData and
 * DynamicScopeDataAnalysis alias the four base values.
 */
namespace nCrunch.Client.ProgressReporting
{
    public enum ProgressActivityType
    {
        Critical,
        TestsWindow,
        Inline,
        RdiSearch,

        Building = Critical, Testing = TestsWindow, GetPostBuildRDIData = RdiSearch, DynamicScopeDataAnalysis = Inline
    }
}

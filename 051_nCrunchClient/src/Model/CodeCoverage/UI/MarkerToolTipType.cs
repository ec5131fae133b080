/*
 * Kind of tooltip a marker shows; CoverageLine and RdiScope are aliases of Coverage and Scope.
 */
namespace nCrunch.Client.Model.CodeCoverage.UI
{
    public enum MarkerToolTipType
    {
        Message,
        Coverage,
        Scope,
        Function,

        CoverageLine = Coverage, RdiScope = Scope
    }
}

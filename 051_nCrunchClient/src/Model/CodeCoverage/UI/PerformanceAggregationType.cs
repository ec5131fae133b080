/*
 * How performance figures are combined: average, sum or maximum.
 */
namespace nCrunch.Client.Model.CodeCoverage.UI
{
    public enum PerformanceAggregationType
    {
        Average,
        Sum,
        Max,
    }
}

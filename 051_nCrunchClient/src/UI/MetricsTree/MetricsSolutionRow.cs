/*
 * Top row of the metrics tree, labelled for the whole solution, whose totals come from the base
 * class summing its children.
 */
namespace nCrunch.Client.UI.MetricsTree
{
    [System.Serializable]
    public class MetricsSolutionRow : MetricsTreeRow
    {
        public MetricsSolutionRow(string id) : base(id)
        {
            Name = "Entire Solution";
            PrimaryImageIndex = 0;
        }

        /// <summary>
        /// Id is fixed regardless of the constructor argument. The argument is used only by the
        /// base constructor's exclusion-list check.
        /// </summary>
        public override string Id => "EntireSolution";
    }
}

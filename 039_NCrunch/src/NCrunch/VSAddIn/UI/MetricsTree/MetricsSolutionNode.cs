/*
 * Top node of the metrics tree, whose Id is always the string "Root".
 */
namespace nCrunch.VSAddIn.UI.MetricsTree
{
    public class MetricsSolutionNode : MetricsTreeNode
    {
        public override string Id
        {
            get
            {
                return "Root";
            }
        }
    }
}

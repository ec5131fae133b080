/*
 * The overall root row, whose Id is always "OVERALL" whatever id the constructor receives.
 */
using nCrunch.VSAddIn.UI.TreeGridControl;
using System.Windows.Forms;
using nCrunch.Core.Configuration;

namespace nCrunch.VSAddIn.UI.MetricsTree
{
    public partial class MetricsSolutionRow : MetricsTreeRow
    {
        public override string Id { get { return "OVERALL"; } }
    }
}

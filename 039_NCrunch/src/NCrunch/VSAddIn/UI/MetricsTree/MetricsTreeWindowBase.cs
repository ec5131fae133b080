/*
 * A window based on DataAwareWindow with MetricsTreeSynchroniser that adds no behaviour of its
 * own.
 */
using nCrunch.Client.UI.MetricsTree;
using nCrunch.Common.EventPiping;
using nCrunch.VSAddIn.UI.DataAwareSynchronisation;

namespace nCrunch.VSAddIn.UI.MetricsTree
{
	public class MetricsTreeWindowBase : DataAwareWindow<MetricsTreeSynchroniser> {
		public MetricsTreeWindowBase()
		{
		}
	}
}

using System.Windows.Forms;
using nCrunch.Client.UI.HotSpots;
using nCrunch.Client.UI.ResultsSummary;
using nCrunch.VSAddIn.UI.DataAwareSynchronisation;
using nCrunch.VSAddIn.UI.ResultsSummary;

namespace nCrunch.VSAddIn.UI.HotSpots
{
    /// <summary>
    /// Tool window for the hot spots view, kept in step with its data through the shared
    /// synchroniser.
    /// </summary>
    public class HotSpotsWindowBase : DataAwareWindow<HotSpotsSynchroniser>
    {
        public HotSpotsWindowBase()
        {

        }
    }
}

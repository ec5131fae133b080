/*
 * Hot spots window base, built on the generic data-aware window with a synchroniser type.
 */
using System.Windows.Forms;
using nCrunch.Client.UI.HotSpots;
using nCrunch.VSAddIn.UI.DataAwareSynchronisation;

namespace nCrunch.VSAddIn.UI.HotSpots
{
    public class HotSpotsWindowBase : DataAwareWindow<HotSpotsSynchroniser>
    {
        public HotSpotsWindowBase()
        {

        }
    }
}

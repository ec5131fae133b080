/*
 * Window base bound to TestTreeSynchroniser, adding nothing to DataAwareWindow.
 */
using nCrunch.Client.UI.TestTree;
using nCrunch.VSAddIn.UI.DataAwareSynchronisation;

namespace nCrunch.VSAddIn.UI.TestTree
{
    public class TestsWindowBase : DataAwareWindow<TestTreeSynchroniser>
    {
        public TestsWindowBase()
        {
        }
    }
}

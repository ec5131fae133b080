/*
 * Base class for buttons on the tests window toolbar. It records the owning tests window so
 * subclasses can act on it through Window. It also lets them react to tree selection changes.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using nCrunch.Client.UI.TestTree.TreeRows;
using nCrunch.VSAddIn.UI.TestTree;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
    public abstract class TestsWindowMenuOption : ToolWindowMenuOptionBase
    {
        private nCrunch.VSAddIn.UI.TestTree.TestsWindow _testsWindow;

        public nCrunch.VSAddIn.UI.TestTree.TestsWindow Window => _testsWindow;

        public void OnToolWindowMenuCreated(nCrunch.VSAddIn.UI.TestTree.TestsWindow testsWindow, ToolStrip toolMenu, TestsToolWindowMenuOptions menuOptions)
        {
            // Stored before the base setup runs, because that setup calls the overridable
            // ToolWindowMenuCreated, which may already use Window.
            _testsWindow = testsWindow;
            BaseOnToolWindowMenuCreated(testsWindow, toolMenu, menuOptions);
        }

        /// <summary>
        /// Does nothing by default. Subclasses override it to update their state from the selected
        /// rows.
        /// </summary>
        public virtual void OnTreeRowSelected(IEnumerable<TestTreeRow> selectedNodes)
        {
        }
    }
}

/*
 * The base class for Tests Window toolbar options. It records the owning TestsWindow before
 * running the shared initialisation, and it offers a tree-selection hook that does nothing by
 * default.
 */
using System.Collections.Generic;
using nCrunch.Client.UI.TestTree.TreeRows;
using nCrunch.VSAddIn.UI.TestTree;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
    public abstract class TestsWindowMenuOption : ToolWindowMenuOptionBase
    {
        public global::nCrunch.VSAddIn.UI.TestTree.TestsWindow Window { get; private set; }

        public void OnToolWindowMenuCreated(global::nCrunch.VSAddIn.UI.TestTree.TestsWindow testsWindow, System.Windows.Forms.ToolStrip toolMenu, TestsToolWindowMenuOptions menuOptions)
        {
            // Window is assigned before the base initialisation call, so it is already set during
            // that call.
            Window = testsWindow;
            BaseOnToolWindowMenuCreated(testsWindow, toolMenu, menuOptions);
        }

        public virtual void OnTreeRowSelected(IEnumerable<TestTreeRow> selectedNodes)
        {
        }
    }
}

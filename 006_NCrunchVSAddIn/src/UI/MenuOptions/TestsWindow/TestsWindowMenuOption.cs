/*
 * Base for tests-window menu options. It records the owning tests window, runs the shared menu
 * setup, and gives subclasses a hook for tree selection changes.
 */
using System.Collections.Generic;
using nCrunch.Client.UI.TestTree.TreeRows;
using nCrunch.VSAddIn.UI.TestTree;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
    public abstract class TestsWindowMenuOption : ToolWindowMenuOptionBase
    {
        public nCrunch.VSAddIn.UI.TestTree.TestsWindow Window
        {
            get;
            private set;
        }

        public void OnToolWindowMenuCreated(nCrunch.VSAddIn.UI.TestTree.TestsWindow testsWindow, System.Windows.Forms.ToolStrip toolMenu, TestsToolWindowMenuOptions menuOptions)
        {
            // Window is assigned before the base setup, so any code reached from that setup can
            // already use it.
            Window = testsWindow;
            BaseOnToolWindowMenuCreated(testsWindow, toolMenu, menuOptions);
        }

        /// <summary>
        /// Does nothing by default; options that react to the selection override it.
        /// </summary>
        public virtual void OnTreeRowSelected(IEnumerable<TestTreeRow> selectedNodes)
        {
        }
    }
}

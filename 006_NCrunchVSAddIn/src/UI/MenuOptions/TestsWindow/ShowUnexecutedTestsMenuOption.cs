/*
 * A toggle, with its checked state saved, that shows or hides unexecuted tests by adding or
 * removing a HideUnexecutedTests filter on the tests window.
 */
using System;
using nCrunch.Client.UI.TestTree;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
    public class ShowUnexecutedTestsMenuOption : TestsWindowMenuOption
    {
        readonly TestTreeUIFilter.HideUnexecutedTests _filter = new TestTreeUIFilter.HideUnexecutedTests();

        public override void ToolWindowMenuCreated()
        {
            base.ToolWindowMenuCreated();
            Window.AddDataFilter(_filter);
            // The filter is added first, and then one pass through OnOptionSelected sets the
            // starting checked and filter state.
            OnOptionSelected(null, null);
        }

        protected override string GetOptionText()
        {
            return "Show unexecuted tests";
        }

        public override bool SaveCheckedState
        {
            get { return true; }
        }

        protected override int GetOptionImageIndex()
        {
            return 17;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
            // Checked means unexecuted tests are shown, so leaving that state adds the hiding
            // filter. The flag flips after the filter has changed.
            if (IsChecked)
                Window.AddDataFilter(_filter);
            else
                Window.RemoveDataFilter(_filter);

            IsChecked = !IsChecked;
        }
    }
}

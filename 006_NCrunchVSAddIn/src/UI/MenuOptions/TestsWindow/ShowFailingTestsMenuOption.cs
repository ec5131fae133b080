/*
 * A toggle, with its checked state saved, that shows or hides failing tests by adding or removing
 * a HideFailingTests filter on the tests window.
 */
using System;
using nCrunch.Client.UI.TestTree;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
    public class ShowFailingTestsMenuOption : TestsWindowMenuOption
    {
        private readonly TestTreeUIFilter.HideFailingTests _filter = new TestTreeUIFilter.HideFailingTests();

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
            return "Show failing tests";
        }

        public override bool SaveCheckedState
        {
            get { return true; }
        }

        protected override int GetOptionImageIndex()
        {
            return 4;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
            // Checked means failing tests are shown, so leaving that state adds the hiding filter.
            // The flag flips only after the filter has changed.
            if (IsChecked) 
                Window.AddDataFilter(_filter);
            else
                Window.RemoveDataFilter(_filter);

            IsChecked = !IsChecked;
        }
    }
}

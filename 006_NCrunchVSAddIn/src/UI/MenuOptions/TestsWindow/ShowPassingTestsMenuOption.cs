/*
 * A toggle, with its checked state saved, that shows or hides passing tests by adding or removing
 * a HidePassingTests filter on the tests window.
 */
using System;
using nCrunch.Client.UI.TestTree;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
    public class ShowPassingTestsMenuOption : TestsWindowMenuOption
    {
        private readonly TestTreeUIFilter.HidePassingTests _filter = new TestTreeUIFilter.HidePassingTests();

        public override void ToolWindowMenuCreated()
        {
            base.ToolWindowMenuCreated();
            // The hiding filter is added when the menu is built.
            Window.AddDataFilter(_filter);
        }

        protected override string GetOptionText()
        {
            return "Show passing tests";
        }

        public override bool SaveCheckedState
        {
            get { return true; }
        }

        protected override int GetOptionImageIndex()
        {
            return 5;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
            // Checked means passing tests are shown. A click in that state adds the filter, and a
            // click in the other state removes it; the flag is then inverted.
            if (IsChecked )
                Window.AddDataFilter(_filter);
            else
                Window.RemoveDataFilter(_filter);

            IsChecked = !IsChecked;
        }
    }
}

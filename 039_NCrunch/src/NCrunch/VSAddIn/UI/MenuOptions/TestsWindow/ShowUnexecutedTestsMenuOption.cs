/*
 * A toggle for showing unexecuted tests. Hiding is done by adding the HideUnexecutedTests filter
 * to the window, and the checked state is marked for saving.
 */
using System;
using nCrunch.Client.UI.TestTree;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
    public class ShowUnexecutedTestsMenuOption : TestsWindowMenuOption
    {
        private readonly TestTreeUIFilter.HideUnexecutedTests _filter = new TestTreeUIFilter.HideUnexecutedTests();

        public override void ToolWindowMenuCreated()
        {
            base.ToolWindowMenuCreated();
            Window.AddDataFilter(_filter);
            // Right after adding the filter, this goes through the base selection handler, which
            // the ignored and passing toggles do not do at creation.
            OnOptionSelected(null, null);
        }

        protected override string GetOptionText()
        {
            return "Show unexecuted tests";
        }

        public override bool SaveCheckedState => true;

        protected override int GetOptionImageIndex()
        {
            return 17;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
            // Acts on the state before flipping it: if checked, the filter is added and the item
            // becomes unchecked; if unchecked, the filter is removed and the item becomes checked.
            if (IsChecked)
                Window.AddDataFilter(_filter);
            else
                Window.RemoveDataFilter(_filter);

            IsChecked = !IsChecked;
        }
    }
}

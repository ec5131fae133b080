/*
 * A toggle for showing failing tests. Hiding is done by adding the HideFailingTests filter to the
 * window, and the option's checked state is marked for saving.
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
            // Right after adding the filter, this goes through the base selection handler, which
            // the ignored and passing toggles do not do at creation.
            OnOptionSelected(null, null);
        }

        protected override string GetOptionText()
        {
            return "Show failing tests";
        }

        public override bool SaveCheckedState => true;

        protected override int GetOptionImageIndex()
        {
            return 4;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
            // Acts on the state before flipping it: if checked, the hide filter is added and the
            // item becomes unchecked; if unchecked, the filter is removed and the item becomes
            // checked.
            if (IsChecked)
                Window.AddDataFilter(_filter);
            else
                Window.RemoveDataFilter(_filter);

            IsChecked = !IsChecked;
        }
    }
}

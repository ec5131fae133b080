/*
 * A toggle for showing ignored tests. Hiding is done by adding the HideIgnoredTests filter to the
 * Tests Window, and the checked state is marked for saving.
 */
using System;
using nCrunch.Client.UI.TestTree;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
    public class ShowIgnoredTestsMenuOption : TestsWindowMenuOption
    {
        private readonly TestTreeUIFilter.HideIgnoredTests _filter = new TestTreeUIFilter.HideIgnoredTests();

        public override void ToolWindowMenuCreated()
        {
            base.ToolWindowMenuCreated();
            // The hide filter is added when the menu is created, and no selection is simulated
            // afterwards.
            Window.AddDataFilter(_filter);
        }

        protected override string GetOptionText()
        {
            return "Show ignored tests";
        }

        public override bool SaveCheckedState => true;

        protected override int GetOptionImageIndex()
        {
            return 3;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
            // Uses the state before the flip: checked adds the hide filter, and unchecked removes
            // it.
            if (IsChecked)
                Window.AddDataFilter(_filter);
            else
                Window.RemoveDataFilter(_filter);

            IsChecked = !IsChecked;
        }
    }
}

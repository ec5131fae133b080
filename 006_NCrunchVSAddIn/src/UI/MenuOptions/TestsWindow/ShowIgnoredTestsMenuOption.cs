/*
 * A toggle, with its checked state saved, that shows or hides ignored tests by adding or removing
 * a HideIgnoredTests filter on the tests window.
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
            // The hiding filter is added when the menu is built.
            Window.AddDataFilter(_filter);
        }

        protected override string GetOptionText()
        {
            return "Show ignored tests";
        }

        public override bool SaveCheckedState
        {
            get { return true; }
        }

        protected override int GetOptionImageIndex()
        {
            return 3;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
            // While checked, a click adds the hiding filter and unchecks. While unchecked, a click
            // removes the filter and checks.
            if (IsChecked)
                Window.AddDataFilter(_filter);
            else
                Window.RemoveDataFilter(_filter);

            IsChecked = !IsChecked;
        }
    }
}

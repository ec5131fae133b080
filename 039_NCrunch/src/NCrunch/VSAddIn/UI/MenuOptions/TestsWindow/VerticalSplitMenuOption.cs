/*
 * A checkbox option, with its checked state marked for saving, that sets whether the Tests Window
 * splits its panes vertically.
 */
using System;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
    public class VerticalSplitMenuOption : TestsWindowMenuOption
    {
        protected override string GetOptionText()
        {
            return "Split Tests Window vertically";
        }

        public override bool SaveCheckedState => true;

        protected override int GetOptionImageIndex()
        {
            return 14;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
            // The state is flipped first so that the window receives the new value.
            IsChecked = !IsChecked;
            Window.SplitPanesVertically = IsChecked;
        }
    }
}

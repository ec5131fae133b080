/*
 * Tests-window toolbar option that toggles a vertical split of the window's panes. Each selection
 * flips the checked state and copies it to the window, and that checked state is marked to be
 * saved.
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
            IsChecked = !IsChecked;
            Window.SplitPanesVertically = IsChecked;
        }
    }
}

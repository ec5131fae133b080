/*
 * A toggle button that switches the tests window between vertical and horizontal pane splitting.
 * Its checked state is marked to be saved.
 */
using System;
using nCrunch.VSAddIn.Properties;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
    public class VerticalSplitMenuOption : TestsWindowMenuOption
    {
        protected override string GetOptionText()
        {
            return Resources.STR_TestsWindow_MenuVerticalSplit;
        }

        public override bool SaveCheckedState => true;

        protected override int GetOptionImageIndex()
        {
            return 14;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
            // The button's checked state is the source of truth. It is flipped first, then copied
            // to the window, so the two stay in step.
            IsChecked = !IsChecked;
            Window.SplitPanesVertically = IsChecked;
        }
    }
}

/*
 * Tool window button that toggles the test tree between fully collapsed and fully expanded; the
 * first press collapses, because _expandAllNextTime starts false.
 */
using System;

namespace nCrunch.VSAddIn.UI.MenuOptions
{
    public class CollapseAllMenuOption : ToolWindowMenuOption
    {
        bool _expandAllNextTime;
        public override void ToolWindowMenuCreated()
        {
            base.ToolWindowMenuCreated();
            _toolMenuItem.ImageTransparentColor = System.Drawing.Color.White;
        }

        protected override string GetOptionText()
        {
            return "Expand/Collapse all tests";
        }

        protected override int GetOptionImageIndex()
        {
            return 21;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
            if (_expandAllNextTime)
                _toolWindow.Tree.ExpandAll();
            else
                _toolWindow.Tree.CollapseAll();

            // Flipped after each press so the next press does the opposite action.
            _expandAllNextTime = !_expandAllNextTime;
        }
    }
}

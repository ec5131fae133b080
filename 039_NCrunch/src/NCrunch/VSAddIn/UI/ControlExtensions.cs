/*
 * Moves a control to its parent's left edge at the given top offset. It then stretches the control
 * to the parent's full width and remaining height.
 */
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI
{
    public static class ControlExtensions
    {
        public static void FillToParent(this Control control, int top = 0)
        {
            control.Top = top;
            control.Left = 0;

            // A control without a parent is only repositioned and keeps its size.
            if (control.Parent == null)
                return;
            
            control.Height = control.Parent.Height - top;
            control.Width = control.Parent.Width;
        }
    }
}

/*
 * Puts a control at the given top offset, flush left, and, when it has a parent, sizes it to the
 * parent's full width and the height left below that offset.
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

            // Without a parent, only the position is set.
            if (control.Parent == null)
                return;
            
            control.Height = control.Parent.Height - top;
            control.Width = control.Parent.Width;
        }
    }
}

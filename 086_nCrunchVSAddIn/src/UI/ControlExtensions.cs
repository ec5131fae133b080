/*
 * Places a control at the given top offset and stretches it over the rest of its parent; if there
 * is no parent, only the position is set.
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

            if (control.Parent == null) return;

            control.Height = control.Parent.Height - top;
            control.Width = control.Parent.Width;
        }
    }
}

/*
 * Gives a label a new Font built from its current one, with the given style replacing the old one.
 */
using System.Drawing;
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI
{
    public static class FormsLabelExtensions
    {
        public static void SetFontStyle(this Label label, FontStyle fontStyle)
        {
            label.Font = new Font(label.Font, fontStyle);
        }
    }
}

/*
 * Gives a label a copy of its current font with only the style changed, such as bold.
 */
#nullable enable
namespace nCrunch.VSAddIn.UI
{
    using System.Windows.Forms;
    using System.Drawing;

    public static class FormsLabelExtensions
    {
        public static void SetFontStyle(this Label label, FontStyle fontStyle)
        {
            label.Font = new Font(label.Font, fontStyle);
        }
    }
}

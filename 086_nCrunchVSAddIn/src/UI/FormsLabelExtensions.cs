/*
 * Replaces a label's font with a copy of that font in the given style.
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

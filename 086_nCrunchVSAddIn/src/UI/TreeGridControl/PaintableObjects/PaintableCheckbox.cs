/*
 * A checkbox image whose bitmap is fixed at construction from the checked state; a click writes
 * the inverted state straight to the column's property on the row.
 */
using System.Windows.Forms;
using nCrunch.Client.Model.UI;

namespace nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects
{
    public class PaintableCheckbox : PaintableImage
    {
        private bool _isChecked;

        public PaintableCheckbox(GridContext context, bool isChecked) : base(isChecked ? CheckedCheckbox : UncheckedCheckbox, context)
        {
            _isChecked = isChecked;
        }

        private static readonly System.Drawing.Bitmap CheckedCheckbox = Icons.Check;
        private static readonly System.Drawing.Bitmap UncheckedCheckbox = Icons.Uncheck;

        public override Cursor GetCursor(int viewX, int viewY)
        {
            return Cursors.Hand;
        }

        public override bool Click(int viewX, int viewY, ClickType clickType)
        {
            // Neither _isChecked nor the image changes here; returning true marks the click as
            // handled.
            _context.Column.Property.SetValue(_context.Row, !_isChecked, null);
            return true;
        }
    }
}

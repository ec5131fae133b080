/*
 * A clickable checkbox image that toggles a boolean cell by writing the opposite of its state into
 * the row's bound property.
 */
using System.Drawing;
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects
{
    public class PaintableCheckbox : PaintableImage
    {
        private static Bitmap _checkboxChecked = TreeGridResources.CheckboxChecked;
        private static Bitmap _checkboxUnchecked = TreeGridResources.CheckboxUnchecked;

        private bool _isChecked;

        public PaintableCheckbox(GridContext context, bool isChecked)
            : base(isChecked ? _checkboxChecked : _checkboxUnchecked, context)
        {
            // The image and _isChecked are fixed at construction, and Click changes neither.
            _isChecked = isChecked;
        }

        public override Cursor GetCursor(int viewX, int viewY)
        {
            return Cursors.Hand;
        }

        public override bool Click(int viewX, int viewY, ClickType clickType)
        {
            // Returns true for every click type.
            _context.Column.Property.SetValue(_context.Row, !_isChecked, null);

            return true;
        }
    }
}

/*
 * Edits a grid cell inline with a drop-down list whose entries and parsing come from an
 * IDropDownValueProvider. Activate builds the combo box, mounts it on the row and opens its list.
 * Committing a selection parses the text and updates the cell, and closing the list unmounts the
 * editor.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using nCrunch.Common;
using nCrunch.VSAddIn.UI.ConfigTree;
using nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;
using Keys = System.Windows.Forms.Keys;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors.DropDown
{
    public class DropDownValueEditor : TreeGridValueEditor
    {
        private ComboBox _comboBox;
        private GridContext _context;
        private System.Type _valueType;
        /// <summary>
        /// Supplied at construction; it both fills the list and parses the committed item.
        /// </summary>
        private IDropDownValueProvider _valueProvider;

        public DropDownValueEditor(IDropDownValueProvider valueProvider)
        {
            _valueProvider = valueProvider;
        }

        public override void Activate(GridContext context, System.Type valueType)
        {
            _valueType = valueType;
            _context = context;
            _comboBox = new ComboBox();
            foreach (string value in _valueProvider.GetAvailableValues(valueType))
                _comboBox.Items.Add(value);
            _comboBox.Font = context.Palette.Font;
            _comboBox.ForeColor = context.Palette.ForegroundColor;
            _comboBox.BackColor = context.Palette.Faded90Color;
            _comboBox.SelectionChangeCommitted += ComboBox_SelectionChangeCommitted;
            _comboBox.DropDownClosed += ComboBox_DropDownClosed;
            // DropDownList style limits the user to listed values, so ParseValue only sees strings
            // the provider gave.
            _comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            MountableControl = _comboBox;
            context.TreeGrid.MountInlineEditor(this, _context.Row);

            // The list opens at once, so the user picks straight away.
            _comboBox.DroppedDown = true;
            _comboBox.Focus();
        }

        private void ComboBox_DropDownClosed(object sender, System.EventArgs e)
        {
            // Closing the list, whether or not a value was chosen, removes the editor from the
            // row.
            ErrorHandler.DoWithErrorHandling(
                () => _context.TreeGrid.UnmountEditorForRow(_context.Row.Id));
        }

        private void ComboBox_SelectionChangeCommitted(object sender, System.EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                if (_comboBox.SelectedItem == null)
                    return;
                    
                object value = _valueProvider.ParseValue(_valueType, _comboBox.SelectedItem?.ToString());

                _context.TreeGrid.UpdateCellValue(_context.Row, value);

            });
        }

        public override void AlignWithContext(IList<PaintableObject> childObjects, GridContext newContext)
        {
            // Uses the context kept from activation, not newContext, so the control keeps those
            // first cell bounds.
            alignControlDimensions(_context.Dimensions);
        }

        private void alignControlDimensions(System.Drawing.Rectangle newDimensions)
        {
            // Margins scale with the grid; the left inset is also taken off the width, so the
            // control still ends at the cell's right edge.
            int textBoxTopMargin = _context.Scale(2);
            int textBoxLeftMargin = _context.Scale(2);
            MountableControl.Top = newDimensions.Top + textBoxTopMargin;
            MountableControl.Left = newDimensions.Left + textBoxLeftMargin;
            MountableControl.Width = newDimensions.Width - textBoxLeftMargin;
            MountableControl.Height = newDimensions.Height;
        }
    }
}

/*
 * Edits a grid cell inline with a drop-down list whose choices and parsing come from an injected
 * value provider. Activate builds and styles a fresh ComboBox, mounts it on the context row and
 * opens its list. A committed selection is parsed and written back to the cell, and closing the
 * list unmounts the editor. AlignWithContext moves the control over the cell.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;
using System.Drawing;
using nCrunch.Common;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors.DropDown
{
    public class DropDownValueEditor : TreeGridValueEditor
    {
        private ComboBox _comboBox;
        private GridContext _context;
        private Type _valueType;
        private IDropDownValueProvider _valueProvider;

        public DropDownValueEditor(IDropDownValueProvider valueProvider)
        {
            _valueProvider = valueProvider;
        }

        public override void Activate(GridContext context, Type valueType)
        {
            _valueType = valueType;
            _context = context;
            _comboBox = new ComboBox();
            foreach (var availableValue in _valueProvider.GetAvailableValues(valueType))
                _comboBox.Items.Add(availableValue);

            _comboBox.Font = context.Palette.Font;
            _comboBox.ForeColor = context.Palette.ForegroundColor;
            _comboBox.BackColor = context.Palette.Faded90Color;
            _comboBox.SelectionChangeCommitted += ComboBox_SelectionChangeCommitted;
            _comboBox.DropDownClosed += ComboBox_DropDownClosed;
            // DropDownList style blocks typed text, so only the provider's own strings can be
            // selected.
            _comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            MountableControl = _comboBox;

            context.TreeGrid.MountInlineEditor(this, _context.Row);
            _comboBox.DroppedDown = true;
            _comboBox.Focus();
        }

        /// <summary>
        /// Closing the list unmounts the editor whether or not a value was committed, so dismissing
        /// the list works as a cancel.
        /// </summary>
        private void ComboBox_DropDownClosed(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() => _context.TreeGrid.UnmountEditorForRow(_context.Row.Id));
        }

        private void ComboBox_SelectionChangeCommitted(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                if (_comboBox.SelectedItem == null)
                    return;

                // The item's text is handed back to the same provider, so the provider must parse
                // exactly the strings it offered.
                object value = _valueProvider.ParseValue(_valueType, _comboBox.SelectedItem?.ToString());
                _context.TreeGrid.UpdateCellValue(_context.Row, value);
            });
        }

        public override void AlignWithContext(IList<PaintableObject> childObjects, GridContext newContext)
        {
            alignControlDimensions(_context.Dimensions);
        }

        /// <summary>
        /// Insets the control by two scaled units at the top and left. The width shrinks by the
        /// left inset, while the height keeps the cell's full height.
        /// </summary>
        private void alignControlDimensions(Rectangle newDimensions)
        {
            int top = _context.Scale(2);
            int left = _context.Scale(2);
            MountableControl.Top = newDimensions.Top + top;
            MountableControl.Left = newDimensions.Left + left;
            MountableControl.Width = newDimensions.Width - left;
            MountableControl.Height = newDimensions.Height;
        }
    }
}

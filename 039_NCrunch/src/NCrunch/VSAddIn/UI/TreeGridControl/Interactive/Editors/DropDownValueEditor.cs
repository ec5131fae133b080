/*
 * Provides an inline drop-down editor for a tree grid cell, offering enum names for enum-typed
 * values and Yes/No for anything else. Activate stores the context and value type, builds and
 * styles the combo box, mounts it on the context's row and opens its list at once. A committed
 * selection is turned back into an enum value or a boolean and written to the row through the
 * grid. Closing the list unmounts the editor, and Activate must run first because it sets the
 * state every other member reads.
 */
#region

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Common;
using nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;

#endregion

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors
{
    public class DropDownValueEditor : TreeGridValueEditor
    {
        private ComboBox comboControl;
        private GridContext context;
        private Type valueType;

        public override void Activate(GridContext context, Type valueType)
        {
            this.valueType = valueType;
            this.context = context;
            comboControl = new ComboBox();

            // Items are stored as name strings, which SelectionChanged later parses back with
            // Enum.Parse.
            if (valueType.IsEnum)
            {
                foreach (var s in Enum.GetNames(valueType))
                    comboControl.Items.Add(s);
            }
            else
            {
                // These literals must match the comparisons in SelectionChanged, which map them to
                // true and false.
                comboControl.Items.Add("Yes");
                comboControl.Items.Add("No");
            }

            comboControl.Font = context.Palette.Font;
            comboControl.ForeColor = context.Palette.ForegroundColor;
            comboControl.BackColor = context.Palette.Faded90Color;
            comboControl.SelectionChangeCommitted += OnSelectionChanged;
            comboControl.DropDownClosed += OnDropDownClosed;
            comboControl.DropDownStyle = ComboBoxStyle.DropDownList;

            MountableControl = comboControl;
            context.TreeGrid.MountInlineEditor(this, this.context.Row);
            // The list is opened only after mounting, so it drops down from the control's mounted
            // position.
            comboControl.DroppedDown = true;
            comboControl.Focus();
        }

        private void OnDropDownClosed(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(DropDownClosed, null);
        }

        private void OnSelectionChanged(object sender, EventArgs e)
        {
            ErrorHandler.DoWithErrorHandling(SelectionChanged, null);
        }

        public override void AlignWithContext(IList<PaintableObject> childObjects, GridContext newContext)
        {
            // Both arguments are ignored; alignment uses the context stored by Activate.
            AlignWith(context.Dimensions);
        }

        private void AlignWith(Rectangle cellDimensions)
        {
            // The control is inset by the scaled offset at the top and left, narrowed by the same
            // amount, and keeps the full cell height.
            var verticalOffset = context.Scale(2);
            var horizontalOffset = context.Scale(2);

            MountableControl.Top = cellDimensions.Top + verticalOffset;
            MountableControl.Left = cellDimensions.Left + horizontalOffset;
            MountableControl.Width = cellDimensions.Width - horizontalOffset;
            MountableControl.Height = cellDimensions.Height;
        }

        private void DropDownClosed()
        {
            // Runs on every close, so the editor is removed whether or not a value was committed.
            context.TreeGrid.UnmountEditorForRow(this.context.Row.Id);
        }

        private void SelectionChanged()
        {
            if (comboControl.SelectedItem == null)
                return;

            object selectedValue = null;

            if (valueType.IsEnum)
            {
                // Parsing cannot fail on a name, because every item came from Enum.GetNames.
                selectedValue = Enum.Parse(valueType, comboControl.SelectedItem.ToString());
            }
            else if (comboControl.SelectedItem?.ToString() == "Yes")
                selectedValue = true;
            else if (comboControl.SelectedItem?.ToString() == "No")
                selectedValue = false;

            context.TreeGrid.UpdateCellValue(context.Row, selectedValue);
        }
    }
}

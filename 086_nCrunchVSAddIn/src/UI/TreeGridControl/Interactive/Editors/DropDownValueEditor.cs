/*
 * Edits an enum or boolean cell inline through a drop-down list mounted over the cell. Activate
 * fills, styles, mounts and opens the list; a committed selection is parsed and written to the
 * cell, and closing the list unmounts the editor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors
{
	public class DropDownValueEditor : TreeGridValueEditor
	{
		private ComboBox comboBox;
		private GridContext context;
		private Type dropDownValueType;

		public override void Activate(GridContext context, Type valueType)
		{
			dropDownValueType = valueType;

			this.context = context;
			comboBox = new ComboBox();

			// Enum members are listed by name; any other type is treated as a boolean and offered
			// True and False.
			if (valueType.IsEnum)
			{
				foreach (var value in Enum.GetNames(valueType))
				{
					comboBox.Items.Add(value);
				}
			}
			else
			{
				comboBox.Items.Add(Boolean.TrueString);
				comboBox.Items.Add(Boolean.FalseString);
			}

            comboBox.Font = context.Palette.Font;
            comboBox.ForeColor = context.Palette.ForegroundColor;
            comboBox.BackColor = context.Palette.Faded90Color;

            comboBox.SelectionChangeCommitted += OnSelectionChangeCommitted;
			comboBox.DropDownClosed += OnDropDownClosed;

			// DropDownList restricts input to the listed items, so the parsing below only sees
			// names it added.
			comboBox.DropDownStyle = ComboBoxStyle.DropDownList;

			MountableControl = comboBox;
			context.TreeGrid.MountInlineEditor(this, this.context.Row);
			comboBox.DroppedDown = true;
			comboBox.Focus();
		}

		private void OnDropDownClosed(object sender, EventArgs e)
		{
			ErrorHandler.DoWithErrorHandling(OnDropDownClosed);
		}

		private void OnSelectionChangeCommitted(object sender, EventArgs e)
		{
			ErrorHandler.DoWithErrorHandling(OnSelectionChangeCommitted);
		}

		public override void AlignWithContext(IList<PaintableObject> childObjects, GridContext newContext)
		{
			OnCellDimensionsChanged(context.Dimensions);
		}

		private void OnCellDimensionsChanged(Rectangle newCellDimensions)
		{
			// Top and left shift by the scaled inset, width shrinks by the horizontal inset so the
			// right edge stays at the cell's, and height keeps the full cell height.
			var vertInset = context.Scale(2);
			var horzInset = context.Scale(2);

			MountableControl.Top = newCellDimensions.Top + vertInset;
			MountableControl.Left = newCellDimensions.Left + horzInset;
			MountableControl.Width = newCellDimensions.Width - horzInset;
			MountableControl.Height = newCellDimensions.Height;
		}

		private void OnDropDownClosed()
		{
			context.TreeGrid.UnmountEditorForRow(context.Row.Id);
		}

		private void OnSelectionChangeCommitted()
		{
			if (comboBox.SelectedItem == null)
				return;
			
			// Example: on a bool cell, choosing "False" stores false; on an enum cell, the chosen
			// name is parsed back to its member.
			object newValue = null;
			if (dropDownValueType.IsEnum)
				newValue = Enum.Parse(dropDownValueType, comboBox.SelectedItem.ToString());
			else if (comboBox.SelectedItem?.ToString() == Boolean.TrueString)
				newValue = true;
			else if(comboBox.SelectedItem?.ToString() == Boolean.FalseString)
				newValue = false;

			context.TreeGrid.UpdateCellValue(context.Row, newValue);
		}
	}
}

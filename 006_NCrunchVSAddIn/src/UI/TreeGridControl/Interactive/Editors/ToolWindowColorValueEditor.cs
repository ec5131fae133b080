/*
 * Edits a tool window colour setting in a modal ToolWindowColorControl and writes its Colors back
 * to the cell only on OK. The control starts from the row's selected value, otherwise its
 * effective value, and otherwise a built-in default set.
 */
using nCrunch.Client.Settings;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Core;
using nCrunch.VSAddIn.UI.ConfigTree;
using nCrunch.VSAddIn.UI.ConfigTree.CustomEditors;
using nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors
{
	public class ToolWindowColorValueEditor : TreeGridValueEditor
	{
		public override void Activate(GridContext context, Type valueType)
		{
			ISettingRow workingSelectorNodeRow = (ISettingRow)context.Row;
			object selectedValue = workingSelectorNodeRow.SelectedValue;
			var selectionWindow = new ToolWindowColorControl();

			if (selectedValue == null)
			{
				if (workingSelectorNodeRow.EffectiveValue != null)
				{
					selectionWindow.Colors = (ToolWindowColorValues)workingSelectorNodeRow.EffectiveValue;
				}
				else
				{
					// This default is used only when the row has neither a selected nor an
					// effective value, so the control is always given a Colors object.
					selectionWindow.Colors = new ToolWindowColorValues(
						true,
						LightweightColor.Colors.Black,
						LightweightColor.Colors.White,
						LightweightColor.Colors.Black,
						new LightweightColor(255, 224, 224, 224));
				}
			}
			else
			{
				selectionWindow.Colors = (ToolWindowColorValues)workingSelectorNodeRow.SelectedValue;
			}


			if (selectionWindow.ShowDialogInFront() == DialogResult.OK)
				context.TreeGrid.UpdateCellValue(context.Row, selectionWindow.Colors);
		}

		public override void AlignWithContext(IList<PaintableObject> childObjects, GridContext newContext)
		{
		}
	}
}

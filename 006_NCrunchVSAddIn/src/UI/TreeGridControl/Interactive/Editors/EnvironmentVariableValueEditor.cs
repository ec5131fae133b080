/*
 * Edits an array of custom environment variables through a modal dialog. The row's current array
 * is handed in directly. On OK the dialog's array is written back to the cell as it is; cancelling
 * leaves the cell unchanged.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using nCrunch.Compiler;
using nCrunch.VSAddIn.UI.ConfigTree;
using nCrunch.VSAddIn.UI.ConfigTree.CustomEditors;
using nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors
{
	public class EnvironmentVariableValueEditor : TreeGridValueEditor
	{
		public override void Activate(GridContext context, Type valueType)
		{
			ISettingRow settingRow = (ISettingRow)context.Row;
			CustomVariablesControl customVariablesControl = new CustomVariablesControl();
			// This is a cast, not a conversion: null passes through, and any other value type
			// throws InvalidCastException.
			customVariablesControl.Values = (CustomVariable[])settingRow.SelectedValue;
			if (customVariablesControl.ShowDialogInFront() == DialogResult.OK)
			{
				context.TreeGrid.UpdateCellValue(context.Row, customVariablesControl.Values);
			}
		}

		public override void AlignWithContext(IList<PaintableObject> childObjects, GridContext newContext)
		{
		}
	}
}

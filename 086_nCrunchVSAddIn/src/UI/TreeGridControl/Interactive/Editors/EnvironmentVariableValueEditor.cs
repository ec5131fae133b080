/*
 * Edits a CustomVariable array cell in a modal dialog and, on OK, writes the dialog's array back
 * to the row as the new value.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using nCrunch.Client.UI.TreeGridControl;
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
			var row = (ISettingRow)context.Row;

			var control = new CustomVariablesControl();
			// The selected value is passed through as is, so a row with no setting opens the
			// dialog with null values.
			control.Values = (CustomVariable[])row.SelectedValue;
			if (control.ShowDialog(MainWindowHandle) == DialogResult.OK)
				context.TreeGrid.UpdateCellValue(context.Row, control.Values);
		}

		public override void AlignWithContext(IList<PaintableObject> childObjects, GridContext newContext)
		{
		}
	}
}

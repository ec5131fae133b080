/*
 * Edits a CapabilitySet cell through a modal string list dialog and, on OK, writes a new
 * CapabilitySet built from the edited strings back to the row.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.TestExecution;
using nCrunch.VSAddIn.UI.ConfigTree;
using nCrunch.VSAddIn.UI.ConfigTree.CustomEditors;
using nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors
{
	public class CapabilityValueEditor : TreeGridValueEditor
	{
		public override void Activate(GridContext context, Type valueType)
		{
			var row = (ISettingRow)context.Row;

			var control = new StringArrayControl();
			// A null selected value passes null values into the dialog; the effective value is not
			// used.
			control.Values = ((CapabilitySet)row.SelectedValue)?.Values;
			if (control.ShowDialog(MainWindowHandle) == DialogResult.OK)
				context.TreeGrid.UpdateCellValue(context.Row, new CapabilitySet(control.Values));
		}

		public override void AlignWithContext(IList<PaintableObject> childObjects, GridContext newContext)
		{
		}
	}
}

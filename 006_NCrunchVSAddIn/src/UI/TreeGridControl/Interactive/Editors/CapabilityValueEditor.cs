/*
 * Edits a capability set cell through a string-list dialog seeded with the set's current values.
 * On OK it replaces the cell with a new CapabilitySet built from the edited list. A null current
 * value gives the dialog null values, and cancelling changes nothing.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using nCrunch.Client.UI;
using nCrunch.Common;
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
			ISettingRow settingRow = (ISettingRow)context.Row;
			StringArrayControl stringArrayControl = new StringArrayControl();
			stringArrayControl.Values = ((CapabilitySet)settingRow.SelectedValue)?.Values;
			if (stringArrayControl.ShowDialogInFront() == DialogResult.OK)
			{
				context.TreeGrid.UpdateCellValue(context.Row, new CapabilitySet(stringArrayControl.Values));
			}
		}

		public override void AlignWithContext(IList<PaintableObject> childObjects, GridContext newContext)
		{
		}
	}
}

/*
 * Edits a string-array setting in a modal StringArrayControl preloaded with the row's selected
 * value; the effective value is not used. The control's Values are written back only on OK, and
 * because nothing is mounted inline, AlignWithContext is empty.
 */
using nCrunch.VSAddIn.UI.ConfigTree;
using nCrunch.VSAddIn.UI.ConfigTree.CustomEditors;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors
{
	public class StringArrayValueEditor : TreeGridValueEditor
	{
		public override void Activate(GridContext context, Type valueType)
		{
			var workingSelectorNodeRow = (ISettingRow)context.Row;
			StringArrayControl selectionWindow = new StringArrayControl();
			selectionWindow.Values = (string[])workingSelectorNodeRow.SelectedValue;

			if (selectionWindow.ShowDialogInFront() == DialogResult.OK)
				context.TreeGrid.UpdateCellValue(context.Row, selectionWindow.Values);
		}

		public override void AlignWithContext(IList<nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects.PaintableObject> childObjects, GridContext newContext)
		{
		}
	}
}

/*
 * Edits a test selector cell by opening a modal TestFilterWindow on the row's selected
 * SelectorNode. The window's node is written back to the cell only on OK. Nothing is mounted
 * inline, so alignment does nothing.
 */
using nCrunch.Client.Model.TestSelectorExpressions;
using nCrunch.VSAddIn.UI.ConfigTree;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors
{
	public class SelectorNodeValueEditor : TreeGridValueEditor
	{
		public override void Activate(GridContext context, Type valueType)
		{
			var workingSelectorNodeRow = (ISettingRow)context.Row;
			TestFilterWindow selectionWindow = new TestFilterWindow((SelectorNode)workingSelectorNodeRow.SelectedValue);
			if (selectionWindow.ShowDialogInFront() == DialogResult.OK)
				context.TreeGrid.UpdateCellValue(context.Row, selectionWindow.SelectorNode);
		}

		public override void AlignWithContext(IList<nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects.PaintableObject> childObjects, GridContext newContext)
		{
		}
	}
}

/*
 * Edits a test selector setting in a modal filter window that starts from the row's selected node.
 * The window's node is written to the cell only when the dialog closes with OK. There are no
 * inline objects to align.
 */
using System.Collections.Generic;

using nCrunch.Client.Model.TestSelectorExpressions;
using nCrunch.VSAddIn.UI.ConfigTree;
using nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors
{
	public class SelectorNodeValueEditor : TreeGridValueEditor
	{
		public override void Activate(GridContext context, System.Type valueType)
		{
			ISettingRow row = (ISettingRow)context.Row;

			// The cast expects the row's selected value to be a SelectorNode or null.
			TestFilterWindow selector = new TestFilterWindow((SelectorNode) row.SelectedValue);

			if (selector.ShowDialog(MainWindowHandle) == System.Windows.Forms.DialogResult.OK)
				context.TreeGrid.UpdateCellValue(context.Row, selector.SelectorNode);
		}

		public override void AlignWithContext(IList<PaintableObject> childObjects, GridContext newContext)
		{
		}
	}
}

/*
 * Edits an array of file specifications through a modal dialog. The row's current array is handed
 * to the dialog, and the dialog's array is written back to the cell only when the user confirms
 * with OK.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using nCrunch.VSAddIn.UI.ConfigTree;
using nCrunch.VSAddIn.UI.ConfigTree.CustomEditors;
using nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors
{
	public class FileSpecValueEditor : TreeGridValueEditor
	{
		public override void Activate(GridContext context, Type valueType)
		{
			ISettingRow settingRow = (ISettingRow)context.Row;
			FileSpecControl fileSpecControl = new FileSpecControl();
			// The qualified name selects the Common.IO FileSpec, which is the type the factory
			// table keys on.
			fileSpecControl.FileSpecs = (nCrunch.Common.IO.FileSpec[])settingRow.SelectedValue;
			if (fileSpecControl.ShowDialogInFront() == DialogResult.OK)
			{
				context.TreeGrid.UpdateCellValue(context.Row, fileSpecControl.FileSpecs);
			}
		}

		public override void AlignWithContext(IList<PaintableObject> childObjects, GridContext newContext)
		{
		}
	}
}

/*
 * Edits a FileSpec array cell in a modal dialog, storing the dialog's array as the new value only
 * when the user confirms with OK.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common.IO;
using nCrunch.VSAddIn.UI.ConfigTree;
using nCrunch.VSAddIn.UI.ConfigTree.CustomEditors;
using nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors
{
	public class FileSpecValueEditor : TreeGridValueEditor
	{
		public override void Activate(GridContext context, Type valueType)
		{
			var row = (ISettingRow)context.Row;

			FileSpecControl control = new FileSpecControl();
			// Only the selected value is loaded; a row without one opens with null specs, not its
			// effective value.
			control.FileSpecs = (FileSpec[])row.SelectedValue;

			if (control.ShowDialog(MainWindowHandle) == DialogResult.OK)
				context.TreeGrid.UpdateCellValue(context.Row, control.FileSpecs);
		}


		public override void AlignWithContext(IList<PaintableObject> childObjects, GridContext newContext)
		{
		}
	}
}

/*
 * Edits a directory path cell with the standard folder browser, owned by the base class's main
 * window handle. The current path, if there is one, preselects the folder. On OK the chosen folder
 * becomes a new DirectoryPath in the cell; cancelling leaves the cell as it is.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using nCrunch.Common.IO;
using nCrunch.VSAddIn.UI.ConfigTree;
using nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors
{
	public class DirectoryPathValueEditor : TreeGridValueEditor
	{
		public override void Activate(GridContext context, Type valueType)
		{
			ISettingRow settingRow = (ISettingRow)context.Row;
			// The DiskPath cast gives access to AbsolutePath. A null selected value leaves
			// SelectedPath null.
			FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog
			{
				SelectedPath = ((DiskPath)(DirectoryPath)settingRow.SelectedValue)?.AbsolutePath
			};
			if (folderBrowserDialog.ShowDialog(MainWindowHandle) == DialogResult.OK)
			{
				DirectoryPath value = DirectoryPath.FromAbsolutePath(folderBrowserDialog.SelectedPath);
				context.TreeGrid.UpdateCellValue(context.Row, value);
			}
		}

		public override void AlignWithContext(IList<PaintableObject> childObjects, GridContext newContext)
		{
		}
	}
}

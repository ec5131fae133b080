/*
 * Edits a DirectoryPath cell with the standard folder browser, starting at the row's current
 * absolute path and storing the chosen folder as a new absolute DirectoryPath on OK.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using nCrunch.Client.Settings;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common.IO;
using nCrunch.VSAddIn.UI.ConfigTree;
using nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors
{
	public class DirectoryPathValueEditor : TreeGridValueEditor
	{
		public override void Activate(GridContext context, Type valueType)
		{
			var row = (ISettingRow)context.Row;

			// With no selected value the starting path is null; the effective value is not
			// consulted.
			var dialog = new FolderBrowserDialog()
			{
				SelectedPath = ((DirectoryPath) row.SelectedValue)?.AbsolutePath
			};

			if (dialog.ShowDialog(MainWindowHandle) == DialogResult.OK)
			{
				DirectoryPath newSetting = DirectoryPath.FromAbsolutePath(dialog.SelectedPath);

				context.TreeGrid.UpdateCellValue(context.Row, newSetting);
			}
		}

		public override void AlignWithContext(IList<PaintableObject> childObjects, GridContext newContext)
		{
		}
	}
}

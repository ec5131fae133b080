/*
 * Edits an RdiStorageSettings cell in a modal RdiStorageSettingsWindow seeded with the row's
 * selected value. When the dialog returns true, a clone of the window's settings is written back
 * to the cell. Nothing is mounted inline, so alignment does nothing.
 */
using nCrunch.Core.RuntimeDataInspection.Storage;
using nCrunch.VSAddIn.UI.ConfigTree;
using NCrunch.VSAddIn.UI.ConfigTree.CustomEditors;
using System;
using System.Collections.Generic;
using nCrunch.VSAddIn.WpfUI;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors
{
	public class RdiStorageSettingsValueEditor : TreeGridValueEditor
	{
		public override void Activate(GridContext context, Type valueType)
		{
			var workingSelectorNodeRow = (ISettingRow)context.Row;
			RdiStorageSettingsWindow selectionWindow =
				new RdiStorageSettingsWindow((RdiStorageSettings)workingSelectorNodeRow.SelectedValue);

			if (selectionWindow.ShowDialogInFront() == true)
			{
				context.TreeGrid.UpdateCellValue(context.Row, selectionWindow.Settings.Clone());
			}
		}

		public override void AlignWithContext(IList<nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects.PaintableObject> childObjects, GridContext newContext)
		{
		}
	}
}

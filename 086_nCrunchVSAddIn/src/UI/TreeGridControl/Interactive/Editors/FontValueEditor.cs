/*
 * Edits a font cell with the standard font dialog, converting between LightweightFont and a font
 * in both directions.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using nCrunch.Client.UI;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.VSAddIn.UI.ConfigTree;
using nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors
{
	public class FontValueEditor : TreeGridValueEditor
	{
		/// <summary>
		/// One dialog is shared by every instance, so settings other than Font carry over between
		/// activations.
		/// </summary>
		private static readonly FontDialog fontDialog = new FontDialog();

		public override void Activate(GridContext context, Type valueType)
		{
			var row = (ISettingRow)context.Row;

			// Falls back to the effective value, so the dialog opens on the font currently in
			// force.
			fontDialog.Font = ((LightweightFont) (row.SelectedValue ?? row.EffectiveValue))?.GetFont();

			if (fontDialog.ShowDialog(MainWindowHandle) == DialogResult.OK)
			{
				context.TreeGrid.UpdateCellValue(context.Row, new LightweightFont(fontDialog.Font));
			}
		}

		public override void AlignWithContext(IList<PaintableObject> childObjects, GridContext newContext)
		{
		}
	}
}

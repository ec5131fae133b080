/*
 * Edits a colour cell with the standard colour dialog, converting LightweightColor to and from an
 * ARGB integer.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Core;
using nCrunch.VSAddIn.UI.ConfigTree;
using nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors
{
	public class LightweightColorValueEditor : TreeGridValueEditor
	{
		/// <summary>
		/// The shared dialog keeps its last colour, so with neither a selected nor an effective
		/// value it opens on the previous choice.
		/// </summary>
		private static readonly ColorDialog colorDialog = new ColorDialog();

		public override void Activate(GridContext context, Type valueType)
		{
			var row = (ISettingRow)context.Row;

			var selectedValue = row.SelectedValue;

			if (selectedValue == null)
			{
				if (row.EffectiveValue != null)
				{
					LightweightColor lightweightColor = (LightweightColor) row.EffectiveValue;
					colorDialog.Color = System.Drawing.Color.FromArgb(lightweightColor.ToArgb());
				}
			}
			else
			{
				colorDialog.Color = System.Drawing.Color.FromArgb(((LightweightColor)selectedValue).ToArgb());
			}

			// On OK the chosen colour is stored as a new LightweightColor built from its ARGB
			// value.
			if (colorDialog.ShowDialog(MainWindowHandle) == DialogResult.OK)
				context.TreeGrid.UpdateCellValue(context.Row, new LightweightColor(colorDialog.Color.ToArgb()));
		}

		public override void AlignWithContext(IList<PaintableObject> childObjects, GridContext newContext)
		{
		}
	}
}

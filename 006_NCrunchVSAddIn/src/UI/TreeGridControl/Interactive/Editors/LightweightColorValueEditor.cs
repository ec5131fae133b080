/*
 * Edits a colour setting through a modal colour dialog and writes a new LightweightColor back to
 * the cell only when the dialog returns OK. The dialog is preloaded with the row's selected
 * colour, or with its effective colour when none is selected.
 */
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.Core;
using nCrunch.VSAddIn.UI.ConfigTree;
using nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors
{
	public class LightweightColorValueEditor : TreeGridValueEditor
	{
		public override void Activate(GridContext context, Type valueType)
		{
			ISettingRow workingSelectorNodeRow = (ISettingRow)context.Row;
			object selectedValue = workingSelectorNodeRow.SelectedValue;
			if (selectedValue == null)
			{
				if (workingSelectorNodeRow.EffectiveValue != null)
				{
					_dialog.Color = System.Drawing.Color.FromArgb(((LightweightColor)workingSelectorNodeRow.EffectiveValue).ToArgb());
				}
			}
			else
			{
				_dialog.Color = System.Drawing.Color.FromArgb(((LightweightColor)selectedValue).ToArgb());

			}
			if (_dialog.ShowDialog(MainWindowHandle) == DialogResult.OK)
			{
				context.TreeGrid.UpdateCellValue(context.Row, new LightweightColor(_dialog.Color.ToArgb()));
			}
		}

		#region Static Fields
		#region _dialog

		/// <summary>
		/// One dialog instance is shared by every editor of this type, so when a row has neither a
		/// selected nor an effective value, the dialog keeps the colour left by the previous
		/// activation.
		/// </summary>
		private static readonly ColorDialog _dialog = new ColorDialog();

		#endregion
		#endregion

		public override void AlignWithContext(IList<PaintableObject> childObjects, GridContext newContext)
		{
		}
	}
}

/*
 * Edits a font setting with the standard font dialog, converting from LightweightFont to a real
 * font on the way in and back again on the way out.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.VSAddIn.UI.ConfigTree;
using nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors
{
	public class FontValueEditor : TreeGridValueEditor
	{
		/// <summary>
		/// One static dialog is shared by every instance of this editor, so its Font must be set
		/// afresh on each activation.
		/// </summary>
		private static FontDialog _dialog = new FontDialog();

		public override void Activate(GridContext context, Type valueType)
		{
			ISettingRow settingRow = (ISettingRow)context.Row;
			// Falls back to the effective value when nothing is selected, so the dialog opens on
			// the font in force. If both values are null, the dialog gets a null font.
			_dialog.Font = ((LightweightFont)(settingRow.SelectedValue ?? settingRow.EffectiveValue))?.GetFont();
			if (_dialog.ShowDialog(MainWindowHandle) == DialogResult.OK)
			{
				context.TreeGrid.UpdateCellValue(context.Row, new LightweightFont(_dialog.Font));
			}
		}

		public override void AlignWithContext(IList<PaintableObject> childObjects, GridContext newContext)
		{
		}
	}
}

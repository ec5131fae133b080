/*
 * Edits a colour setting with a Windows colour dialog, starting from the row's selected colour,
 * else its effective colour, and writes the picked colour back as a LightweightColor.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using nCrunch.Common;
using nCrunch.Core;
using nCrunch.VSAddIn.UI.ConfigTree;
using nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;
using Color = System.Drawing.Color;
using nCrunch.VSAddIn.WpfUI;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors
{
    public class LightweightColorValueEditor : TreeGridValueEditor
    {
        /// <summary>
        /// One static dialog serves every editor, so a row with neither value opens on the last
        /// colour used.
        /// </summary>
        private static ColorDialog _dialog = new ColorDialog();

        public override void Activate(GridContext context, System.Type valueType)
        {
            var row = (ISettingRow) context.Row;

            object colorObject = row.SelectedValue;
            if (colorObject == null)
            {
                if (row.EffectiveValue != null)
                    _dialog.Color = Color.FromArgb(((LightweightColor) row.EffectiveValue).ToArgb());
            }
            else _dialog.Color = Color.FromArgb(((LightweightColor) colorObject).ToArgb());

            // Parented to the IDE main window when one is found; on cancel the cell is left
            // unchanged.
            if (_dialog.ShowDialog(MainWindowHandle) == DialogResult.OK)
                context.TreeGrid.UpdateCellValue(context.Row, new LightweightColor(_dialog.Color.ToArgb()));
        }

        public override void AlignWithContext(IList<PaintableObject> childObjects, GridContext newContext)
        {
        }
    }
}

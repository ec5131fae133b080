/*
 * Edits tool window colours in a modal dialog and writes the dialog's colours to the cell only
 * when it closes with OK. There are no inline objects to align.
 */
using System.Collections.Generic;
using System.Windows.Forms;

using nCrunch.Client.Settings;
using nCrunch.Core;
using static nCrunch.Core.LightweightColor;
using nCrunch.VSAddIn.UI.ConfigTree;
using nCrunch.VSAddIn.UI.ConfigTree.CustomEditors;
using nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors
{
    public class ToolWindowColorValueEditor : TreeGridValueEditor
    {
        public override void Activate(GridContext context, System.Type valueType)
        {
            ISettingRow row = (ISettingRow) context.Row;

            var value = row.SelectedValue;

            ToolWindowColorControl selector = new ToolWindowColorControl
            {
                Colors = value == null ? (row.EffectiveValue == null ? new ToolWindowColorValues(true, Colors.Black, Colors.White, Colors.Black, new LightweightColor(255, 224, 224, 224)) : (ToolWindowColorValues) row.EffectiveValue) : (ToolWindowColorValues) row.SelectedValue
            };

            if (selector.ShowDialog(MainWindowHandle) == DialogResult.OK)
                context.TreeGrid.UpdateCellValue(context.Row, selector.Colors);
        }

        public override void AlignWithContext(IList<PaintableObject> childObjects, GridContext newContext)
        {
        }
    }
}

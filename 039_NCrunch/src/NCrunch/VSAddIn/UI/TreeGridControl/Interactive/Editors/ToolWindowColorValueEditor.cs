/*
 * Edits tool window colours in a modal ToolWindowColorControl and writes the control's colours to
 * the cell on OK. The starting colours come from the row's selected value, else its effective
 * value, else a fixed default set.
 */
using System.Collections.Generic;
using nCrunch.VSAddIn.UI.ConfigTree.CustomEditors;
using nCrunch.VSAddIn.UI.ConfigTree;
using nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;
using nCrunch.VSAddIn.WpfUI;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors
{
    public class ToolWindowColorValueEditor : TreeGridValueEditor
    {
        public override void Activate(GridContext context, System.Type valueType)
        {
            var existingColors = (ISettingRow) context.Row;
            var colorObject = existingColors.SelectedValue;

            var colors = new ToolWindowColorControl();
            if (colorObject == null)
            {
                // With no selected value, the effective value seeds the dialog; if that is also
                // null, the fixed default set is built.
                if (existingColors.EffectiveValue != null)
                    colors.Colors = (Client.Settings.ToolWindowColorValues) existingColors.EffectiveValue;
                else
                    colors.Colors = new Client.Settings.ToolWindowColorValues(true, Core.LightweightColor.Colors.Black, Core.LightweightColor.Colors.White, Core.LightweightColor.Colors.Black, new Core.LightweightColor(255, 224, 224, 224));
            }
            else colors.Colors = (Client.Settings.ToolWindowColorValues) existingColors.SelectedValue;

            // Cancelling leaves the cell as it was.
            if (colors.ShowDialogInFront() == System.Windows.Forms.DialogResult.OK)
            {
                context.TreeGrid.UpdateCellValue(context.Row, colors.Colors);
            }
        }

        public override void AlignWithContext(IList<PaintableObject> childObjects, GridContext newContext)
        {
        }
    }
}

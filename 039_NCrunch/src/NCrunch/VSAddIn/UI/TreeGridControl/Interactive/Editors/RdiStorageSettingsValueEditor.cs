/*
 * Edits runtime data inspection storage settings in a modal window seeded with the row's selected
 * value; on confirmation the cell gets a clone of the window's settings.
 */
using NCrunch.VSAddIn.UI.ConfigTree.CustomEditors;
using nCrunch.VSAddIn.UI.ConfigTree;
using nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;
using nCrunch.VSAddIn.WpfUI;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors
{
    public class RdiStorageSettingsValueEditor : TreeGridValueEditor
    {
        public override void Activate(GridContext context, System.Type valueType)
        {
            var existingColors = (ISettingRow)context.Row;
            var window = new RdiStorageSettingsWindow((nCrunch.Core.RuntimeDataInspection.Storage.RdiStorageSettings) existingColors.SelectedValue);
            if (window.ShowDialogInFront() == true)
            {
                // Cloning keeps the cell value apart from the window's own settings object.
                context.TreeGrid.UpdateCellValue(context.Row, window.Settings.Clone());
            }
        }

        public override void AlignWithContext(System.Collections.Generic.IList<PaintableObject> childObjects, GridContext newContext)
        {
        }
    }
}

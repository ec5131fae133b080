/*
 * Edits a string-array setting in a modal StringArrayControl seeded with the row's selected array;
 * when the dialog returns OK the edited array replaces the cell value.
 */
using System.Collections.Generic;
using nCrunch.VSAddIn.UI.ConfigTree.CustomEditors;
using nCrunch.VSAddIn.UI.ConfigTree;
using nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors
{
    public class StringArrayValueEditor : TreeGridValueEditor
    {
        public override void Activate(GridContext context, System.Type valueType)
        {
            var row = (ISettingRow) context.Row;

            StringArrayControl editor = new StringArrayControl();
            
            // Only the selected value seeds the editor; the effective value is not consulted.
            editor.Values = (string[]) row.SelectedValue;
            if (editor.ShowDialogInFront() == System.Windows.Forms.DialogResult.OK)
            {
                context.TreeGrid.UpdateCellValue(context.Row, editor.Values);
            }
        }

        public override void AlignWithContext(IList<PaintableObject> childObjects, GridContext newContext)
        {
        }
    }
}

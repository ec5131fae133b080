/*
 * Edits a string array setting in a modal list dialog that starts from the row's selected array.
 * The dialog's values are written back to the cell only on OK, so cancelling leaves the setting
 * unchanged. AlignWithContext has nothing inline to place.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using nCrunch.VSAddIn.UI.ConfigTree;
using nCrunch.VSAddIn.UI.ConfigTree.CustomEditors;
using nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors
{
    public class StringArrayValueEditor : TreeGridValueEditor
    {
        public override void Activate(GridContext context, System.Type valueType)
        {
            ISettingRow row = (ISettingRow) context.Row;
            
            StringArrayControl selector = new StringArrayControl();

            // The cast requires the selected value to be a string array or null.
            selector.Values = (string[]) row.SelectedValue;

            if (selector.ShowDialog(MainWindowHandle) == DialogResult.OK)
                context.TreeGrid.UpdateCellValue(context.Row, selector.Values);
        }

        public override void AlignWithContext(IList<PaintableObject> childObjects, GridContext newContext)
        {
        }
    }
}

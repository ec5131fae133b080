/*
 * Edits a test selector expression in a TestFilterWindow seeded with the row's selected
 * SelectorNode; on OK the window's node is written to the cell, otherwise nothing changes.
 */
using System.Collections.Generic;
using nCrunch.Client.Model.TestSelectorExpressions;
using nCrunch.VSAddIn.UI.ConfigTree;
using nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors
{
    public class SelectorNodeValueEditor : TreeGridValueEditor
    {
        public override void Activate(GridContext context, System.Type valueType)
        {
            var existingSelector = (ISettingRow) context.Row;
            var filterWindow = new TestFilterWindow((SelectorNode) existingSelector.SelectedValue);
            if (filterWindow.ShowDialogInFront() == System.Windows.Forms.DialogResult.OK)
            {
                context.TreeGrid.UpdateCellValue(context.Row, filterWindow.SelectorNode);
            }
        }

        /// <summary>
        /// This editor mounts no control, so there is nothing to align.
        /// </summary>
        public override void AlignWithContext(IList<PaintableObject> childObjects, GridContext newContext)
        {
        }
    }
}

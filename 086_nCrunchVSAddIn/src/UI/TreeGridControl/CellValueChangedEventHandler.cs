/*
 * Callback raised with the tree grid row whose value changed and the new value.
 */
using nCrunch.Client.UI.TreeGridControl;

namespace nCrunch.VSAddIn.UI.TreeGridControl
{
    public delegate void CellValueChangedEventHandler(TreeGridRow row, object newValue);
}

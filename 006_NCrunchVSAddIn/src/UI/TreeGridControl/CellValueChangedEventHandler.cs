/*
 * Signature for handlers told that a tree grid row's cell has taken a new value.
 */
using nCrunch.Client.UI.TreeGridControl;

namespace nCrunch.VSAddIn.UI.TreeGridControl
{
  public delegate void CellValueChangedEventHandler( TreeGridRow row, object newValue );
}

/*
 * Declares a tree grid drag operation: the data it carries, and painting at the cursor's view
 * coordinates. It also declares a check on whether the operation can drop over the object under
 * the cursor, the drop itself, and the drag effect.
 */
using System.Drawing;
using System.Windows.Forms;
using nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;

namespace nCrunch.VSAddIn.UI.TreeGridControl
{
  public interface IDragOperation
  {
    object GetDragData();
    void PaintOperationOnTreeGrid( TreeGrid treeGrid, Graphics graphics, Palette palette, int cursorViewX, int cursorViewY );
    void Drop( TreeGrid treeGrid, int cursorViewX, int cursorViewY );
    bool CanDrop( TreeGrid treeGrid, PaintableObject objectUnderCursor, int cursorViewX, int cursorViewY );
    DragDropEffects GetDragEffect();
  }
}

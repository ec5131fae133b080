/*
 * Contract for a drag in the tree grid. It supplies the drag data and effect, paints itself at the
 * cursor's view coordinates, and performs the drop.
 */
using System.Drawing;
using System.Windows.Forms;
using nCrunch.VSAddIn.UI.TreeGridControl.PaintableObjects;

namespace nCrunch.VSAddIn.UI.TreeGridControl
{
    public interface IDragOperation
    {
        object GetDragData();

        void PaintOperationOnTreeGrid(TreeGrid treeGrid, Graphics graphics, Palette palette, int cursorViewX, int cursorViewY);

        void Drop(TreeGrid treeGrid, int cursorViewX, int cursorViewY);

        /// <summary>
        /// Decides whether a drop is allowed, given the object under the cursor and the cursor's
        /// view coordinates.
        /// </summary>
        bool CanDrop(TreeGrid treeGrid, PaintableObject objectUnderCursor, int cursorViewX, int cursorViewY);

        DragDropEffects GetDragEffect();
    }
}

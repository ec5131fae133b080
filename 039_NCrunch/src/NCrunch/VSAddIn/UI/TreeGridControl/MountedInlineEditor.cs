/*
 * Holds an inline value editor together with the row it edits and a scroll index; all three values
 * are set in the constructor and are read-only to outside code.
 */
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors;

namespace nCrunch.VSAddIn.UI.TreeGridControl
{
    public class MountedInlineEditor
    {
        public MountedInlineEditor(TreeGridValueEditor editor, int scrollIndex, TreeGridRow row)
        {
            Editor = editor;
            ScrollIndex = scrollIndex;
            Row = row;
        }

        public TreeGridValueEditor Editor { get; private set; }
        public int ScrollIndex { get; private set; }
        public TreeGridRow Row { get; private set; }
    }
}

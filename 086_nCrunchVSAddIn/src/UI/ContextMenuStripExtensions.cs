/*
 * Adds a "Select a file.." placeholder item to a context menu and inserts it at index 0.
 */
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI
{
    public static class ContextMenuStripExtensions
    {
        public static void AddDummyItem(this ContextMenuStrip menu)
        {
            var item = menu.Items.Add("Select a file..");
            menu.Items.Insert(0, item);
        }
    }
}

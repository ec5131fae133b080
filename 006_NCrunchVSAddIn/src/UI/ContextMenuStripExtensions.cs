/*
 * Adds a placeholder item labelled "Dummy" to a context menu and places it at index 0.
 */
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI
{
    public static class ContextMenuStripExtensions
    {
        public static void AddDummyItem(this ContextMenuStrip menu)
        {
            var item = menu.Items.Add("Dummy");
            menu.Items.Insert(0, item);
        }
    }
}

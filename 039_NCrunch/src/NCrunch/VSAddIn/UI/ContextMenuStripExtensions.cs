/*
 * Puts a placeholder item labelled "Dummy", with no image, at the top of a context menu.
 */
using System.Drawing;
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI
{
    public static class ContextMenuStripExtensions
    {
        public static void AddDummyItem(this ContextMenuStrip menu)
        {
            var item = menu.Items.Add("Dummy", (Image)null);
            menu.Items.Insert(0, item); // Make sure it's the first item.
        }
    }
}

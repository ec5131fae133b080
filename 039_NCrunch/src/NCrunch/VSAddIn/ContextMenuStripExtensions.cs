/*
 * Rebuilds a context menu each time it opens. Existing items are cleared, the contextual command
 * controller fills the menu for the selection in an editor context, and opening is cancelled when
 * nothing was added.
 */
#region

using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Client.UI.ContextualCommands;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.VSAddIn.UI;

#endregion

namespace nCrunch.VSAddIn
{
    public static class ContextMenuStripExtensions
    {
        public static void RemoveAllItems(this ContextMenuStrip menu)
        {
            if (menu.Items.Count > 0)
                menu.Items.Cast<ToolStripItem>().ToArray().Do(i => { menu.Items.Remove(i); });
        }

        public static void PrepareMenuForSelection(this ContextMenuStrip menu, CancelEventArgs e, IList<object> selection)
        {
            menu.RemoveAllItems();

            var commandContext = new CommandContext().WithObjects(selection).WithAdjective(CommandContextAdjectives.EditorContext);
            var controller = ServiceLocator.Get<IContextualCommandController>();
            controller.AdjustContextMenuItemsAccordingToContext(menu, commandContext);

            if (menu.Items.Count == 0)
            {
                menu.AddDummyItem();
                // Cancelling the opening event keeps an empty menu from being shown.
                e.Cancel = true;
            }
        }
    }
}

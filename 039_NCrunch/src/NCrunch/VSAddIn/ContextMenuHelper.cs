/*
 * Shows the contextual command menu for a command context, at the cursor or at a given screen
 * position, and reports through an optional callback when the menu is done.
 */
using System;
using System.Windows.Forms;
using nCrunch.VSAddIn.UI;
using nCrunch.Client.UI;
using nCrunch.Client.UI.ContextualCommands;
using nCrunch.Common;

namespace nCrunch.VSAddIn
{
    public static class ContextMenuHelper
    {
        public static void OpenContextMenu(CommandContext context, double scalingFactor, Action onMenuClosed = null)
        {
            OpenContextMenuAtLocation(context, scalingFactor, System.Windows.Forms.Cursor.Position.X, System.Windows.Forms.Cursor.Position.Y, onMenuClosed);
        }

        public static void OpenContextMenuAtLocation(CommandContext context, double scalingFactor, int positionX, int positionY, Action onMenuClosed = null)
        {
            // Menu building and showing run inside a PerformanceCriticalSection labelled with
            // OpenContextMenu, even when this method is called directly.
            using (new PerformanceCriticalSection($"{nameof(ContextMenuHelper)}.{nameof(OpenContextMenu)}", 250))
            {
                var commandController = ServiceLocator.Get<IContextualCommandController>();
                var menu = commandController.GetContextMenuForContext(context, true, scalingFactor, ServiceLocator.Get<IUIScaling>().GetSystemScale());

                // An empty menu is not shown, so the callback is invoked here at once; no Closed
                // event would ever come for it.
                if (menu.Items.Count == 0)
                {
                    onMenuClosed?.Invoke();
                    return;
                }

                var colorCoordinator = ServiceLocator.Get<ColorCoordinator>();
                menu.BindColors(colorCoordinator.CurrentForegroundColor, colorCoordinator.CurrentBackgroundColor);
                menu.Closed += (sender, args) => onMenuClosed?.Invoke();

                menu.Show(positionX, positionY);
            }
        }
    }
}

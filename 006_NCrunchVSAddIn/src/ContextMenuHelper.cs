/*
 * Opens the contextual command menu for a CommandContext, either at the mouse cursor or at a given
 * screen point. The contextual command controller builds the menu at the requested scale and the
 * system scale, it takes the coordinator's current colours, and then it is shown. onMenuClosed
 * runs when the menu closes, or at once if the menu has no items.
 */
using System;
using System.Windows.Forms;
using nCrunch.Client.UI;
using nCrunch.Client.UI.ContextualCommands;
using nCrunch.Common;
using nCrunch.VSAddIn.UI;

namespace nCrunch.VSAddIn
{
    public static class ContextMenuHelper
    {
        public static void OpenContextMenu(CommandContext context, double scalingFactor, Action onMenuClosed = null)
        {
            OpenContextMenuAtLocation(context, scalingFactor, Cursor.Position.X, Cursor.Position.Y, onMenuClosed);
        }

        public static void OpenContextMenuAtLocation(CommandContext context, double scalingFactor, int positionX, int positionY,
            Action onMenuClosed = null)
        {
            using (new PerformanceCriticalSection("ContextMenuHelper.OpenContextMenu", 250))
            {
                var contextualCommandController = ServiceLocator.Get<IContextualCommandController>();
                var contextMenuStrip = contextualCommandController.GetContextMenuForContext(context, true, scalingFactor, ServiceLocator.Get<IUIScaling>().GetSystemScale());
                // An empty menu is never shown, so the callback is invoked here instead; otherwise
                // a caller waiting for closure would not be notified.
                if (contextMenuStrip.Items.Count == 0)
                {
                    onMenuClosed?.Invoke();
                    return;
                }

                var colorCoordinator = ServiceLocator.Get<ColorCoordinator>();
                contextMenuStrip.BindColors(colorCoordinator.CurrentForegroundColor, colorCoordinator.CurrentBackgroundColor);

                contextMenuStrip.Closed += (sender, args) =>
                {
                    onMenuClosed?.Invoke();
                };

                contextMenuStrip.Show(positionX, positionY);
            }
        }
    }
}

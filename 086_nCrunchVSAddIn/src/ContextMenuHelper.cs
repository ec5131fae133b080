/*
 * Builds a context menu for a command context at the cursor or a given screen position, applies
 * the current foreground and background colors and shows it, or does nothing when the menu has no
 * items.
 */
namespace nCrunch.VSAddIn
{
	using System.Windows.Forms;
	using Client.UI;
	using Client.UI.ContextualCommands;
	using Common;
	using UI;

	public static class ContextMenuHelper
	{
		public static void OpenContextMenu(CommandContext context, double scalingFactor)
		{
			var position = Cursor.Position;
			OpenContextMenuAtLocation(context, scalingFactor, position.X, position.Y);
		}

		public static void OpenContextMenuAtLocation(CommandContext context, double scalingFactor, int positionX, int positionY)
		{
			// Building, coloring and showing the menu are all measured inside one
			// performance-critical section labelled ContextMenu.
			using (new PerformanceCriticalSection("ContextMenu", 250))
			{
				var menu = ServiceLocator.Get<IContextualCommandController>().GetContextMenuForContext(context, true, scalingFactor, ServiceLocator.Get<IUIScaling>().GetSystemDpi());
				// An empty menu is neither colored nor shown.
				if (menu.Items.Count == 0)
					return;
				var colors = ServiceLocator.Get<ColorCoordinator>();
				menu.BindColors(colors.CurrentForegroundColor, colors.CurrentBackgroundColor);
				menu.Show(positionX, positionY);
			}
		}
	}
}

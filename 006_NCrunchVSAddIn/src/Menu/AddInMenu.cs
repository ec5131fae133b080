/*
 * Registers the add-in's commands with the IDE command service and builds a WinForms pop-up from
 * the parsed command table. Engine-mode switch commands are created dynamically, one per engine
 * mode, with IDs counting up from BaseEngineModeCommandId. They are rebuilt on each relevant
 * event, once both InitialiseMenu has run and a mode list has arrived. Other commands come through
 * AddCommandHandler, which also records their handlers so ShowPopUp can wire pop-up items to the
 * same code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Client;
using nCrunch.Client.EngineModes;
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.VSAddIn.ContextMainMenu;
using nCrunch.VSAddIn.UI;

namespace nCrunch.VSAddIn.Menu
{
	public class AddInMenu : IVsMenu
	{
		private IMenuCommandService _menuService;
		private IMenuCommandFactory _menuCommandFactory;
		/// <summary>
		/// Index i holds the command with ID BaseEngineModeCommandId + i.
		/// </summary>
		private readonly IList<MenuCommand> _engineModeMenuCommands = new List<MenuCommand>();
		/// <summary>
		/// Engine-mode IDs start here, e.g. the third mode gets 0x10002.
		/// </summary>
		public const int BaseEngineModeCommandId = 0x10000;
		private IList<EngineMode> _engineModes;
		/// <summary>
		/// Null until an EngineModeSwitchedInUIEvent arrives; then used to tick the matching mode.
		/// </summary>
		private EngineModeId? _selectedEngineMode;
		/// <summary>
		/// Each command added through AddCommandHandler with its handler, so pop-up items can run
		/// the same handler.
		/// </summary>
		private readonly IList<ContextMenuCommand> _allContextMenuCommands = new List<ContextMenuCommand>();
		private Guid _commandSetGuid;
		private bool _menuInitialised;
		/// <summary>
		/// Set by ShowPopUp, cleared by the pop-up's Closed handler, read by IsPopupOpen.
		/// </summary>
		private bool _contextMenuIsOpen;

		public AddInMenu()
		{
			// Triggered items are handled on a background subscription thread; the other two
			// subscriptions give no thread choice.
			EventRouter.SubscribeTo<MenuItemTriggeredEvent>(menuItemTriggered, EventSubscriptionThread.Background);
			EventRouter.SubscribeTo<EngineModeSwitchedInUIEvent>(engineModeSwitched);
			EventRouter.SubscribeTo<EngineModesChangedEvent>(e => setEngineModes(e.EngineModes));
		}

		private void menuItemTriggered(MenuItemTriggeredEvent e)
		{
			// Looks up the command registered for the event's GUID and id and invokes it.
			MenuService.FindCommand(new CommandID(e.Guid, e.Id)).Invoke();
		}

		public void InitialiseMenu(Guid commandSetGuid)
		{
			// The command set is stored before refreshing because engine-mode IDs are built from
			// it.
			_commandSetGuid = commandSetGuid;
			_menuInitialised = true;
			refreshMenu();
		}

		private void setEngineModes(IList<EngineMode> engineModes)
		{
			_engineModes = engineModes;
			refreshMenu();
		}

		private void engineModeSwitched(EngineModeSwitchedInUIEvent e)
		{
			_selectedEngineMode = e.EngineModeId;
			refreshMenu();
		}

		/// <summary>
		/// Fetched from the package provider on first use, then cached.
		/// </summary>
		private IMenuCommandService MenuService
		{
			get
			{
				if (_menuService == null)
					_menuService = ServiceLocator.Get<IPackageServiceProvider>().MenuCommandService;
				return _menuService;
			}
		}

		private IMenuCommandFactory MenuCommandFactory
		{
			get
			{
				if (_menuCommandFactory == null)
					_menuCommandFactory = ServiceLocator.Get<IMenuCommandFactory>();
				return _menuCommandFactory;
			}
		}

		private void refreshMenu()
		{
			// Whichever of InitialiseMenu or the mode list arrives second triggers the first
			// build.
			if (!_menuInitialised || _engineModes == null)
				return;

			// Old commands are unregistered first so their IDs can be reused when the mode list
			// changes.
			clearExistingEngineModeMenuCommands();

			for (var i = 0; i < _engineModes.Count; i++)
			{
				var menuCommand = MenuCommandFactory.Create(engineModeSwitchCommandExecute, new CommandID(_commandSetGuid, BaseEngineModeCommandId + i),
					engineModeSwitchCommandBeforeQueryStatus);
				// Text and check state are filled in later by the before-query-status handler.
				menuCommand.Visible = true;
				menuCommand.Enabled = true;
				MenuService.AddCommand(menuCommand);
				_engineModeMenuCommands.Add(menuCommand);
			}
		}

		private void clearExistingEngineModeMenuCommands()
		{
			_engineModeMenuCommands.Do(MenuService.RemoveCommand);
			// Emptied so the list is rebuilt from index zero, keeping index and ID offset aligned.
			_engineModeMenuCommands.Clear();
		}

		private void engineModeSwitchCommandExecute(object sender, EventArgs e)
		{
			// The sender is a MenuCommand when run from the IDE and a ToolStripMenuItem when
			// picked in the pop-up, whose Tag holds the command.
			if (sender is MenuCommand menuCommand)
				switchEngineMode(menuCommand);

			if (sender is ToolStripMenuItem toolStripMenuItem)
				switchEngineMode((MenuCommand) toolStripMenuItem.Tag);
		}

		private void switchEngineMode(MenuCommand menuCommand)
		{
			// The offset is the mode index, e.g. ID 0x10001 selects _engineModes[1]; out-of-range
			// offsets are ignored.
			var engineModeOffset = menuCommand.CommandID.ID - BaseEngineModeCommandId;

			if (engineModeOffset >= 0 && engineModeOffset < _engineModes.Count)
				EventRouter.Publish(new EngineModeSwitchedInUIEvent(_engineModes[engineModeOffset].Id));
		}

		private void engineModeSwitchCommandBeforeQueryStatus(object sender, EventArgs e)
		{
			if (sender is MenuCommand menuCommand)
			{
				var engineModeOffset = menuCommand.CommandID.ID - BaseEngineModeCommandId;

				if (engineModeOffset >= 0 && engineModeOffset < _engineModes.Count)
				{
					var engineMode = _engineModes[engineModeOffset];
					// Checked is only set here, never cleared; earlier ticks go away when
					// refreshMenu replaces the commands.
					if (_selectedEngineMode != null)
						if (engineMode.Id.Equals(_selectedEngineMode.Value))
							menuCommand.Checked = true;

					// Modes are numbered from 1 with an accelerator, e.g. offset 0 for a mode
					// named Auto gives "&1 Auto".
					MenuCommandFactory.SetText(menuCommand, "&" + (engineModeOffset + 1) + " " + engineMode.Id.Name);
				}
			}
		}

		public void AddCommandHandler(EventHandler handler, CommandID id, bool visibleByDefault, bool enabledByDefault)
		{
			// The command is both registered with the service and remembered with its handler;
			// addMenuForGroup needs exactly one such entry per command.
			var command = MenuCommandFactory.Create(handler, id);
			command.Enabled = enabledByDefault;
			command.Visible = visibleByDefault;
			MenuService.AddCommand(command);
			_allContextMenuCommands.Add(new ContextMenuCommand { Command = command, Handler = handler });
		}

		public void SetMenuCommandEnabledStatus(CommandID id, bool isEnabled)
		{
			// These setters need the command registered first, since FindCommand returns null for
			// an unknown ID.
			MenuService.FindCommand(id).Enabled = isEnabled;
		}

		public void SetMenuCommandVisibility(CommandID id, bool isVisible)
		{
			MenuService.FindCommand(id).Visible = isVisible;
		}

		public void SetMenuCommandCheckedStatus(CommandID id, bool isChecked)
		{
			MenuService.FindCommand(id).Checked = isChecked;
		}

		public void ShowPopUp()
		{
			// The pop-up is built fresh on each call from the command table in the service
			// locator, starting at the main menu's groups.
			var mainWindowHandle = ServiceLocator.Get<IAutomationIntegratorShared>().GetMainWindowHandle();
				
			var mainMenuStructureOfIde = ServiceLocator.Get<CommandsMenuStructure>();
			var contextMenu = new ContextMenuStrip();
			contextMenu.DefaultDropDownDirection = ToolStripDropDownDirection.AboveLeft;
			contextMenu.Closed += delegate
			{
				_contextMenuIsOpen = false;
			};

			addMenuForGroup(mainMenuStructureOfIde.MainMenu.Groups, contextMenu.Items);

			var contextToScreenRatio = ServiceLocator.Get<IUIScaling>().GetScalingFactor(mainWindowHandle);
			var systemScalingFactor = ServiceLocator.Get<IUIScaling>().GetSystemScale();
			// Window scale over system scale, e.g. 1.5 / 1.25 = 1.2, applied to the menu size when
			// placing it near the status icon.
			var inverseZoomOfContextMenu = contextToScreenRatio / systemScalingFactor;
				
			// Marked open before showing; the Closed handler resets it.
			_contextMenuIsOpen = true;
					
			var colorCoordinator = ServiceLocator.Get<ColorCoordinator>();
			contextMenu.BindColors(colorCoordinator.CurrentForegroundColor, colorCoordinator.CurrentBackgroundColor);

			EventRouter.Publish(new FirstUseNotificationCloseEvent());
				
			int menuLocationX;
			int menuLocationY;
				
			// With a WPF integrator registered, the menu is placed above and left of the status
			// icon; otherwise against the main window's lower-right corner.
			if (ServiceLocator.Instance.Contains<IVsWpfUIIntegrator>())
			{
				var targetPositionToShowMenu = ServiceLocator.Get<IVsWpfUIIntegrator>().GetPositionOfStatusIcon();

				// E.g. icon X 1000, width 200, zoom 1.0 and system scale 1.0 give 1000 - (200 + 8)
				// = 792.
				menuLocationX = (int) (targetPositionToShowMenu.X - ((contextMenu.Width * inverseZoomOfContextMenu) + (8 * systemScalingFactor)));
				menuLocationY = (int) (targetPositionToShowMenu.Y - ((contextMenu.Height * inverseZoomOfContextMenu) + (5 * systemScalingFactor)));
			}
			else
			{
				Win32.RECT mainWindowRectangle = default;
				Win32.GetWindowRect(mainWindowHandle, ref mainWindowRectangle);
				// Window edges minus menu size and fixed insets, e.g. right edge 1920 and width
				// 200 give 1695.
				menuLocationX = mainWindowRectangle.Right - contextMenu.Width - 25;
				menuLocationY = mainWindowRectangle.Bottom - contextMenu.Height - 35;
			}

			contextMenu.Show(menuLocationX, menuLocationY);
		}

		public bool IsPopupOpen()
		{
			return _contextMenuIsOpen;
		}

		/// <summary>
		/// Recursively turns each group's items, in priority order, into pop-up items; menus become
		/// submenus built from their own groups.
		/// </summary>
		private void addMenuForGroup(Groups groups, ToolStripItemCollection toolStripItemCollection)
		{
			foreach (var group in groups)
			{
				foreach (var baseMenuItem in group.SortedMenu)
				{
					if (baseMenuItem is ContextMainMenu.Menu menu)
					{
						// MenuText keeps its ampersands, which ToolStrip items treat as mnemonic
						// markers.
						var submenu = new ToolStripMenuItem(menu.MenuText);

						addMenuForGroup(menu.Groups, submenu.DropDownItems);

						toolStripItemCollection.Add(submenu);
					}

					if (baseMenuItem is ContextMainMenu.Button button)
					{
						// The placeholder is replaced by one item per engine-mode command, copying
						// that command's current text and state.
						if (button.Id == "cmdidSetEngineModePlaceholder")
						{
							foreach (var engineModeSwitchMenuCommand in _engineModeMenuCommands)
							{
								// Runs the status handler directly so text and check mark are
								// current before being copied.
								engineModeSwitchCommandBeforeQueryStatus(engineModeSwitchMenuCommand, null);

								// Tag keeps the command so engineModeSwitchCommandExecute can
								// recover the mode ID.
								var engineModeFlyOutMenuItem = new ToolStripMenuItem(MenuCommandFactory.GetText(engineModeSwitchMenuCommand), null, engineModeSwitchCommandExecute)
								{
									Visible = engineModeSwitchMenuCommand.Visible,
									Enabled = engineModeSwitchMenuCommand.Enabled,
									Checked = engineModeSwitchMenuCommand.Checked,
									Tag = engineModeSwitchMenuCommand
								};
								toolStripItemCollection.Add(engineModeFlyOutMenuItem);
							}
						}
						else if (button.Id == "cmdidInitialiseMessage")
							continue;
						else
						{
							var command = button.Identifier.CommandID;
							// Buttons whose command is not registered are left out of the pop-up.
							var indentifiedMenu = _menuService.FindCommand(command);

							if (indentifiedMenu != null)
							{
								// Single requires the command to have been added exactly once
								// through AddCommandHandler, and clicking then runs the same
								// handler as the IDE command.
								var contextMenuCommand = _allContextMenuCommands.Single(c => c.Command == indentifiedMenu);
								var menuItem = new ToolStripMenuItem(button.ButtonText, null, contextMenuCommand.Handler)
								{
									Visible = indentifiedMenu.Visible, 
									Enabled = indentifiedMenu.Enabled, 
									Checked = indentifiedMenu.Checked,
									ShortcutKeyDisplayString = button.KeyBinding.ToString()
								};
								
								toolStripItemCollection.Add(menuItem);
							}
						}
					}
				}
				// A separator follows every group except the last; groups.Last() is compared by
				// reference.
				if (groups.Last() != group)
					toolStripItemCollection.Add(new ToolStripSeparator());
			}
		}
	}

	/// <summary>
	/// Pairs a registered command with the handler given to AddCommandHandler.
	/// </summary>
	public class ContextMenuCommand
	{
		public MenuCommand Command { get; set; }
		public EventHandler Handler { get; set; }
	}
}

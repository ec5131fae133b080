/*
 * Keeps Visual Studio's menu commands in step with the engine modes and mirrors them in a pop-up
 * menu. Each engine mode gets a command with its own ID, and the set is rebuilt whenever the list
 * of modes or the selected mode changes. A rebuild happens only after InitialiseMenu has supplied
 * the command-set GUID and a list of modes has arrived, in either order. Other commands are
 * registered through AddCommandHandler, which keeps each handler so ShowPopUp can build a WinForms
 * context menu. That menu follows CommandsMenuStructure and copies each command's current state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;
using nCrunch.Client;
using nCrunch.Client.EngineModes;
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Containers;
using nCrunch.VSAddIn;
using nCrunch.VSAddIn.ContextMainMenu;
using nCrunch.VSAddIn.UI;
using NCrunch.VSAddIn.UI;
using Button = nCrunch.VSAddIn.ContextMainMenu.Button;
using Menu = nCrunch.VSAddIn.ContextMainMenu.Menu;

namespace nCrunch.VSIntegration2008
{
    /// <summary>
    /// Implements IVsMenu on top of the package's OleMenuCommandService.
    /// </summary>
    public class VsMenu : IVsMenu
    {
        private OleMenuCommandService _menuService;

        /// <summary>
        /// Engine mode at index i uses command ID _baseEngineModeCommandId + i; for example, index
        /// 2 gives 0x10002.
        /// </summary>
        private const int _baseEngineModeCommandId = 0x10000;

        /// <summary>
        /// The engine mode commands currently registered with the service, so the next rebuild can
        /// remove them.
        /// </summary>
        private readonly IList<OleMenuCommand> _engineModeMenuCommands = new List<OleMenuCommand>();
        /// <summary>
        /// Pairs each command added through AddCommandHandler with its handler, because the pop-up
        /// menu needs the handler to attach to its own items.
        /// </summary>
        private readonly IList<ContextMenuCommand> _allContextMenuCommands = new List<ContextMenuCommand>();
        private IList<EngineMode> _engineModes;
        /// <summary>
        /// Null until the first EngineModeSwitchedInUIEvent arrives; while null, no engine mode
        /// item is checked.
        /// </summary>
        private EngineModeId? _selectedEngineMode;
        private Guid _commandSetGuid;
        private bool _menuInitialised;
        /// <summary>
        /// Set by ShowPopUp and cleared by the strip's Closed handler; IsPopupOpen reports it.
        /// </summary>
        private bool _contextMenuIsOpen;

        public VsMenu()
        {
            // Both subscriptions use EventSubscriptionThread.New, so refreshMenu can run off the
            // UI thread and alongside other handlers; refreshMenu is synchronised so only one
            // rebuild of the command list runs at a time.
            EventRouter.SubscribeTo<EngineModeSwitchedInUIEvent>(engineModeSwitched, EventSubscriptionThread.New);
            EventRouter.SubscribeTo<EngineModesChangedEvent>(e => setEngineModes(e.EngineModes), EventSubscriptionThread.New);
        }

        /// <summary>
        /// Must be called before any engine mode command can exist, because refreshMenu returns
        /// early until _menuInitialised is true.
        /// </summary>
        public void InitialiseMenu(Guid commandSetGuid)
        {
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
        /// Looks up the service from the package on first use and reuses it afterwards.
        /// </summary>
        private OleMenuCommandService MenuService
        {
            get
            {
                if (_menuService == null)
                    _menuService = (OleMenuCommandService)ServiceLocator.Get<IVsPackageServiceProvider>().GetServiceLocal(typeof(IMenuCommandService));

                return _menuService;
            }
        }

        /// <summary>
        /// The method is synchronized, so rebuilds from the event threads and from InitialiseMenu
        /// cannot interleave over the shared command list.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void refreshMenu()
        {
            // Waits for both the command-set GUID and the engine mode list; whichever arrives
            // second triggers the first real build.
            if (_menuInitialised == false || _engineModes == null)
                return;

            // Old commands are removed first, so a shorter mode list leaves no stale IDs behind.
            clearExistingEngineModeMenuCommands();

            for (int i = 0; i < _engineModes.Count; i++)
            {
                // The ID is derived from the loop index, which is how the execute and query-status
                // handlers later find the matching mode.
                var menuItemCommand = new OleMenuCommand(engineModeSwitchCommandExecute, new CommandID(_commandSetGuid, _baseEngineModeCommandId + i));
                menuItemCommand.BeforeQueryStatus += engineModeSwitchCommandBeforeQueryStatus;
                menuItemCommand.Visible = true;
                menuItemCommand.Enabled = true;
                MenuService.AddCommand(menuItemCommand);
                _engineModeMenuCommands.Add(menuItemCommand);
            }
        }

        /// <summary>
        /// Removes every stored command from the service, then empties the list.
        /// </summary>
        private void clearExistingEngineModeMenuCommands()
        {
           _engineModeMenuCommands.Do(MenuService.RemoveCommand);
           _engineModeMenuCommands.Clear();
        }

        /// <summary>
        /// Serves two callers: the Visual Studio menu passes the OleMenuCommand itself, and the
        /// pop-up passes a ToolStripMenuItem whose Tag holds that command.
        /// </summary>
        private void engineModeSwitchCommandExecute(object sender, EventArgs e)
        {
            var menuCommand = sender as OleMenuCommand;

            if (menuCommand != null)
                switchEngineMode(menuCommand);

            var toolbarMenu = sender as ToolStripMenuItem;

            if (toolbarMenu != null)
                switchEngineMode((OleMenuCommand)toolbarMenu.Tag);
        }

        /// <summary>
        /// Converts the command ID back to an index; an ID of 0x10002 gives index 2. It publishes
        /// the switch only if that index is still within the current mode list.
        /// </summary>
        private void switchEngineMode(OleMenuCommand menuCommand)
        {
            var engineModeIndex = menuCommand.CommandID.ID - _baseEngineModeCommandId;

            if (engineModeIndex >= 0 && engineModeIndex < _engineModes.Count)
                EventRouter.Publish(new EngineModeSwitchedInUIEvent(_engineModes[engineModeIndex].Id, true, null));
        }

        /// <summary>
        /// Called by Visual Studio before it shows the item, and directly by addMenuForGroup before
        /// building pop-up items, so both menus get the same text and check state.
        /// </summary>
        private void engineModeSwitchCommandBeforeQueryStatus(object sender, EventArgs e)
        {
            var menuCommand = sender as OleMenuCommand;
            
            if (menuCommand == null)
                return;

            var engineModeIndex = menuCommand.CommandID.ID - _baseEngineModeCommandId;

            if (engineModeIndex >= 0 && engineModeIndex < _engineModes.Count)
            {
                var engineMode = _engineModes[engineModeIndex];

                // Sets Checked only when this mode matches the selected one; no check is set while
                // no mode has been selected.
                if (_selectedEngineMode != null)
                {
                    if (engineMode.Id.Equals(_selectedEngineMode.Value))
                        menuCommand.Checked = true;
                }

                // The leading & makes the number an access key; the mode at index 0 named Foo
                // shows as "&1 Foo".
                menuCommand.Text = "&" + (engineModeIndex + 1) + " " + engineMode.Id.Name;
            }
        }

        /// <summary>
        /// Registers the command with the service and keeps its handler for the pop-up.
        /// </summary>
        public void AddCommandHandler(EventHandler handler, CommandID id, bool visibleByDefault, bool enabledByDefault)
        {
            var command = new OleMenuCommand(handler, id)
            {
                Visible = visibleByDefault,
                Enabled = enabledByDefault
            };

            MenuService.AddCommand(command);

            _allContextMenuCommands.Add(new ContextMenuCommand
            {
                Command = command,
                Handler = handler
            });
        }

        /// <summary>
        /// The ID must already be registered, because the result of FindCommand is used without a
        /// null check; the same applies to the next two setters.
        /// </summary>
        public void SetMenuCommandEnabledStatus(CommandID id, bool isEnabled)
        {
            var menuCommand = MenuService.FindCommand(id);
            menuCommand.Enabled = isEnabled;
        }

        public void SetMenuCommandVisibility(CommandID id, bool isVisible)
        {
            var menuCommand = MenuService.FindCommand(id);
            menuCommand.Visible = isVisible;
        }

        public void SetMenuCommandCheckedStatus(CommandID id, bool isChecked)
        {
            var menuCommand = MenuService.FindCommand(id);
            menuCommand.Checked = isChecked;
        }

        /// <summary>
        /// Builds a fresh ContextMenuStrip on each call, fills it from the main menu structure,
        /// colours it and places it above and to the left of the status area.
        /// </summary>
        public void ShowPopUp()
        {
            var mainWindowHandle = ServiceLocator.Get<IAutomationIntegrator>().GetMainWindowHandle();
            var commandsMenuStructure = ServiceLocator.Get<CommandsMenuStructure>();

            var contextMenuStrip = new ContextMenuStrip
            {
                DefaultDropDownDirection = ToolStripDropDownDirection.AboveLeft
            };

            contextMenuStrip.Closed += (sender, args) => _contextMenuIsOpen = false;

            addMenuForGroup(commandsMenuStructure.MainMenu.Groups, contextMenuStrip.Items);

            var dpi = ServiceLocator.Get<IUIScaling>().GetScalingFactor(mainWindowHandle);
            var systemDpi = ServiceLocator.Get<IUIScaling>().GetSystemDpi();
            // The ratio of window scaling to system DPI converts the strip's size to the
            // coordinate scale of the status icon position.
            var currentScaling = dpi / systemDpi;

            // Set before Show, so IsPopupOpen already reports true while the strip is being shown.
            _contextMenuIsOpen = true;

            var pop = ServiceLocator.Get<ColorCoordinator>();
            contextMenuStrip.BindColors(pop.CurrentForegroundColor, pop.CurrentBackgroundColor);
            
            EventRouter.Publish(new FirstUseNotificationCloseEvent());
            
            int x, y;

            // When a WPF integrator is registered, the menu is placed relative to the status icon,
            // with offsets scaled by the system DPI.
            if (ServiceLocator.Instance.Contains<IVsWpfUIIntegrator>())
            {
                var iconCoordinates = ServiceLocator.Get<IVsWpfUIIntegrator>().GetPositionOfStatusIcon();
                x = (int)(iconCoordinates.X - contextMenuStrip.Width * currentScaling - 8 * systemDpi);
                y = (int)(iconCoordinates.Y - contextMenuStrip.Height * currentScaling - 5 * systemDpi);
            }
            else
            {
                // Otherwise it is anchored to the main window's bottom-right corner; with Right =
                // 1920 and a strip 200 wide, x = 1920 - 200 - 25 = 1695.
                Win32.RECT rucRect = new Win32.RECT();
                Win32.GetWindowRect(mainWindowHandle, ref rucRect);
                x = rucRect.Right - contextMenuStrip.Width - 25;
                y = rucRect.Bottom - contextMenuStrip.Height - 35;
            }

            contextMenuStrip.Show(x, y);
        }

        public bool IsPopupOpen()
        {
            return _contextMenuIsOpen;
        }

        /// <summary>
        /// Recurses into submenus, expands the engine mode placeholder into one item per registered
        /// mode, and adds a separator between groups.
        /// </summary>
        private void addMenuForGroup(Groups groups, ToolStripItemCollection toolStripItemCollection)
        {
            foreach (var group in groups)
            {
                foreach (var menuItem in group.SortedMenu)
                {
                    var menu = menuItem as Menu;

                    if (menu != null)
                    {
                        var subMenu = new ToolStripMenuItem(menu.MenuText);
                        addMenuForGroup(menu.Groups, subMenu.DropDownItems);
                        toolStripItemCollection.Add(subMenu);
                    }
                    else
                    {
                        var button = menuItem as Button;

                        if (button != null)
                        {
                            if (button.Id == "cmdidSetEngineModePlaceholder")
                            {
                                foreach (var engineModeMenu in _engineModeMenuCommands)
                                {
                                    // Refreshes the command's text and check state first, because
                                    // the pop-up does not raise BeforeQueryStatus.
                                    engineModeSwitchCommandBeforeQueryStatus(engineModeMenu, null);
                                    var item = new ToolStripMenuItem(engineModeMenu.Text, null, engineModeSwitchCommandExecute)
                                        {
                                            Visible = engineModeMenu.Visible,
                                            Enabled = engineModeMenu.Enabled,
                                            Checked = engineModeMenu.Checked,
                                            Tag = engineModeMenu
                                        };
                                    toolStripItemCollection.Add(item);
                                }
                            }
                            else if (button.Id != "cmdidInitialiseMessage")
                            {
                                // Only buttons whose command is registered with the service
                                // appear. Single throws unless exactly one stored entry matches,
                                // so every such command must have been added once through
                                // AddCommandHandler.
                                var command = _menuService.FindCommand(button.Identifier.CommandID);

                                if (command != null)
                                {
                                    var handler = _allContextMenuCommands.Single(c => c.Command == command).Handler;

                                    var item = new ToolStripMenuItem(button.ButtonText, null, handler)
                                    {
                                        Visible = command.Visible,
                                        Enabled = command.Enabled,
                                        Checked = command.Checked,
                                        ShortcutKeyDisplayString = button.KeyBinding.ToString()
                                    };

                                    toolStripItemCollection.Add(item);
                                }
                            }
                        }
                    }
                }

                // No separator is added after the last group.
                if (groups.Last() != group)
                    toolStripItemCollection.Add(new ToolStripSeparator());
            }
        }
    }

    /// <summary>
    /// Couples a registered command with the handler it was created with.
    /// </summary>
    public class ContextMenuCommand
    {
        public OleMenuCommand Command { get; set; }
        public EventHandler Handler { get; set; }
    }
}

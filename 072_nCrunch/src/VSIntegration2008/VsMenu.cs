/*
 * Keeps Visual Studio menu commands in step with the engine modes the UI knows about, and builds a
 * WinForms popup that mirrors the main command menu. Engine mode events update the cached modes
 * and selection, then rebuild one OleMenuCommand per mode. Each command's ID counts up from a
 * fixed base, so subtracting the base gives the mode's index. Rebuilding waits until
 * InitialiseMenu has supplied the command set GUID and a mode list has arrived. Other commands are
 * registered through AddCommandHandler, which records each handler so ShowPopUp can attach the
 * same handler to the matching popup item.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using NCrunch.VSAddIn.UI;
using nCrunch.Client.EngineModes;
using nCrunch.Client.UI;
using nCrunch.Client.VSIntegration;
using nCrunch.Core.Controller;
using nCrunch.Core.Projects;
using nCrunch.VSAddIn;
using nCrunch.VSAddIn.ContextMainMenu;
using nCrunch.VSAddIn.UI;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using Button = nCrunch.VSAddIn.ContextMainMenu.Button;
using Menu = nCrunch.VSAddIn.ContextMainMenu.Menu;

namespace nCrunch.VSIntegration2008
{
    public class VsMenu : IVsMenu
    {
        /// <summary>
        /// Filled lazily by MenuService. addMenuForGroup reads this field directly, so MenuService
        /// must already have been used, for example by AddCommandHandler or refreshMenu.
        /// </summary>
        private OleMenuCommandService _menuService;

        /// <summary>
        /// A mode's command ID is this base plus its index: 0x00010000 for the first mode,
        /// 0x00010001 for the second, and so on.
        /// </summary>
        private const int _baseEngineModeCommandId = 0x00010000;
        /// <summary>
        /// Engine mode commands currently registered with the service, kept in mode-list order and
        /// rebuilt on every refresh.
        /// </summary>
        private readonly IList<OleMenuCommand> _engineModeMenuCommands = new List<OleMenuCommand>();
        /// <summary>
        /// Each command added through AddCommandHandler, paired with its handler so popup items can
        /// invoke the same handler.
        /// </summary>
        private readonly IList<ContextMenuCommand> _allContextMenuCommands = new List<ContextMenuCommand>();
        private IList<EngineMode> _engineModes;
        /// <summary>
        /// Stays null until the first switch event arrives, and while it is null no mode is shown
        /// as checked.
        /// </summary>
        private EngineModeId? _selectedEngineMode;
        private Guid _commandSetGuid;

        /// <summary>
        /// Command IDs need the command set GUID, so refreshMenu does nothing until InitialiseMenu
        /// sets this flag.
        /// </summary>
        private bool _menuInitialised;
        /// <summary>
        /// Set by ShowPopUp when the popup opens and cleared by the popup's Closed handler.
        /// </summary>
        private bool _contextMenuIsOpen;

        public VsMenu()
        {
            // Both handlers run on the UI thread, where the menu commands are rebuilt.
            EventRouter.SubscribeTo<EngineModeSwitchedInUIEvent>(engineModeSwitched,EventSubscriptionThread.UIThread);
            EventRouter.SubscribeTo<EngineModesChangedEvent>((e) => setEngineModes(e.EngineModes), EventSubscriptionThread.UIThread);
        }

        /// <summary>
        /// If engine modes have already arrived, the mode commands are built now; otherwise the
        /// later EngineModesChangedEvent builds them.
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

        private OleMenuCommandService MenuService
        {
            get
            {
                if (_menuService == null)
                {
                    // The cast assumes the package's local IMenuCommandService is an
                    // OleMenuCommandService.
                    _menuService = (OleMenuCommandService) ServiceLocator.Get<IVsPackageServiceProvider>().GetServiceLocal(typeof(IMenuCommandService));
                }

                return _menuService;
            }
        }

        /// <summary>
        /// Old mode commands are removed first so the same IDs are not added twice. For example,
        /// three modes get IDs 0x00010000 to 0x00010002 under the command set GUID. Captions and
        /// check marks are set later, in the BeforeQueryStatus handler.
        /// </summary>
        private void refreshMenu()
        {
            if (!_menuInitialised) return;
            if (_engineModes == null) return;

            clearExistingEngineModeMenuCommands();

            for (int index = 0; index < _engineModes.Count; index++)
            {
                var menuCommand = new OleMenuCommand(
                    engineModeSwitchCommandExecute,
                    new CommandID(_commandSetGuid, _baseEngineModeCommandId + index));

                menuCommand.BeforeQueryStatus += engineModeSwitchCommandBeforeQueryStatus;
                menuCommand.Visible = true;
                menuCommand.Enabled = true;

                MenuService.AddCommand(menuCommand);
                _engineModeMenuCommands.Add(menuCommand);
            }
        }

        private void clearExistingEngineModeMenuCommands()
        {
            // Each command is removed from the service before the list forgets it, so modes that
            // no longer exist leave no menu entries behind.
            _engineModeMenuCommands.Do(MenuService.RemoveCommand);
            _engineModeMenuCommands.Clear();
        }

        /// <summary>
        /// The sender is the OleMenuCommand when clicked from a Visual Studio menu. From the popup
        /// it is a ToolStripMenuItem whose Tag holds the OleMenuCommand, set in addMenuForGroup.
        /// </summary>
        private void engineModeSwitchCommandExecute(object sender, EventArgs e)
        {
            if ((sender as OleMenuCommand) != null)
                switchEngineMode((OleMenuCommand) sender);

            if ((sender as ToolStripMenuItem) != null)
                switchEngineMode((OleMenuCommand) (((ToolStripMenuItem) sender).Tag));
        }

        private void switchEngineMode(OleMenuCommand menuCommand)
        {
            // Maps the command ID back to a mode index. IDs outside the current list are ignored.
            int index = menuCommand.CommandID.ID - _baseEngineModeCommandId;
            if (index >= 0 && index < _engineModes.Count)
            {
                // The constructor subscribes engineModeSwitched to this same event type.
                EventRouter.Publish(new EngineModeSwitchedInUIEvent(_engineModes[index].Id));
            }
        }

        /// <summary>
        /// Visual Studio runs this before showing a command, and addMenuForGroup calls it directly
        /// for popup items. Checked is only ever set to true here. Because every switch rebuilds
        /// the commands, and new commands start unchecked, only the selected mode ends up checked.
        /// </summary>
        private void engineModeSwitchCommandBeforeQueryStatus(object sender, EventArgs e)
        {
            var menuCommand = sender as OleMenuCommand;
            if (menuCommand == null) return;

            int index = menuCommand.CommandID.ID - _baseEngineModeCommandId;
            if (index >= 0 && index < _engineModes.Count)
            {
                var engineMode = _engineModes[index];

                if (_selectedEngineMode.HasValue)
                {
                    if (engineMode.Id.Equals(_selectedEngineMode.Value))
                    {
                        menuCommand.Checked = true;
                    }
                }

                // The caption carries an access key: the mode at index 1 named X shows as "&2 X".
                menuCommand.Text = "&" + (index + 1) + " " + engineMode.Id.Name;
            }
        }

        public void AddCommandHandler(EventHandler handler, CommandID id, bool visibleByDefault, bool enabledByDefault)
        {
            // The popup lookup uses Single, so each command object must be recorded exactly once.
            var menuCommand = new OleMenuCommand(handler, id) { Visible = visibleByDefault, Enabled = enabledByDefault };
            MenuService.AddCommand(menuCommand);
            _allContextMenuCommands.Add(new ContextMenuCommand {Command = menuCommand, Handler = handler});
        }

        public void SetMenuCommandEnabledStatus(CommandID id, bool isEnabled)
        {
            // These setters need the ID to have been added, because FindCommand returns null for
            // an unknown command.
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

        /// <summary>
        /// Each call builds a fresh ContextMenuStrip from the main menu groups of
        /// CommandsMenuStructure, and the menu opens upward and to the left.
        /// </summary>
        public void ShowPopUp()
        {
            var handle = ServiceLocator.Get<IAutomationIntegrator>().GetMainWindowHandle();
            var structure = ServiceLocator.Get<CommandsMenuStructure>();
            var menu = new ContextMenuStrip
            {
                DefaultDropDownDirection = ToolStripDropDownDirection.AboveLeft
            };
            menu.Closed += (sender, args) => _contextMenuIsOpen = false;

            addMenuForGroup(structure.MainMenu.Groups, menu.Items);
            var appDpi = ServiceLocator.Get<IUIScaling>().GetScalingFactor(handle);
            var systemDpi = ServiceLocator.Get<IUIScaling>().GetSystemDpi();
            // Ratio of the window's scaling factor to the system value, used to scale the menu's
            // size when placing it.
            var scale = appDpi/systemDpi;

            _contextMenuIsOpen = true;
            var colors = ServiceLocator.Get<ColorCoordinator>();
            menu.BindColors(colors.CurrentForegroundColor, colors.CurrentBackgroundColor);

            EventRouter.Publish(new FirstUseNotificationCloseEvent());

            int x, y;
            // When the WPF integrator is registered, the menu's bottom-right corner sits above and
            // left of the status icon, with 8 and 5 unit margins scaled by systemDpi. Otherwise it
            // is offset from the main window's bottom-right corner. For a window whose Right is
            // 1920 and a menu 200 wide, x = 1920 - 200 - 25 = 1695.
            if(ServiceLocator.Instance.Contains<IVsWpfUIIntegrator>())
            {
                var iconPosition = ServiceLocator.Get<IVsWpfUIIntegrator>().GetPositionOfStatusIcon();
                x = (int) (iconPosition.X - menu.Width*scale - 8*systemDpi);
                y = (int) (iconPosition.Y - menu.Height*scale - 5*systemDpi);
            }
            else
            {
                var rect = new Win32.RECT();
                Win32.GetWindowRect(handle, ref rect);
                x = rect.Right - (menu.Width) - 25;

                y = rect.Bottom - (menu.Height) - 35;
            }

            menu.Show(x, y);
        }
        
        public bool IsPopupOpen()
        {
            return _contextMenuIsOpen;
        }

        /// <summary>
        /// Recursively mirrors the menu groups: a nested Menu becomes a submenu, buttons become
        /// items wired to their registered commands, and a separator goes between groups.
        /// </summary>
        private void addMenuForGroup(Groups groups, ToolStripItemCollection toolStripItemCollection)
        {
            foreach (var menuGroup in groups)
            {
                foreach (var item in menuGroup.SortedMenu)
                {
                    var nestedMenu = item as Menu;
                    if (nestedMenu != null)
                    {
                        var toolStripMenuItem = new ToolStripMenuItem(nestedMenu.MenuText);
                        addMenuForGroup(nestedMenu.Groups, toolStripMenuItem.DropDownItems);
                        toolStripItemCollection.Add(toolStripMenuItem);
                    }
                    else
                    {
                        var button = item as Button;
                        if (button != null)
                        {
                            // The placeholder expands into one item per current engine mode
                            // command. Each command's caption and check state are refreshed first,
                            // through the query status handler.
                            if (button.Id == "cmdidSetEngineModePlaceholder")
                            {
                                foreach (var engineModeMenuCommand in _engineModeMenuCommands)
                                {
                                    engineModeSwitchCommandBeforeQueryStatus(engineModeMenuCommand, null);

                                    var toolStripMenuItem = new ToolStripMenuItem(engineModeMenuCommand.Text, null, engineModeSwitchCommandExecute)
                                    {
                                        Visible = engineModeMenuCommand.Visible,
                                        Enabled = engineModeMenuCommand.Enabled, 
                                        Checked = engineModeMenuCommand.Checked,
                                        Tag = engineModeMenuCommand
                                    };
                                    toolStripItemCollection.Add(toolStripMenuItem);
                                }

                                continue;
                            }

                            if (button.Id == "cmdidInitialiseMessage")
                            {
                                continue; // These messages never show in Visual Studio 2008
                            }
                                
                            // Buttons with no registered command are skipped. Single throws if the
                            // command was not recorded once through AddCommandHandler.
                            var command = _menuService.FindCommand(button.Identifier.CommandID);
                            if (command != null)
                            {
                                var allContextMenuCommand = _allContextMenuCommands.Single(c => c.Command == command);

                                var toolStripMenuItem = new ToolStripMenuItem(button.ButtonText, null, allContextMenuCommand.Handler)
                                {
                                    Visible = command.Visible,
                                    Enabled = command.Enabled,
                                    Checked = command.Checked,
                                    ShortcutKeyDisplayString = button.KeyBinding.ToString()
                                };
                                toolStripItemCollection.Add(toolStripMenuItem);
                            }
                        }
                    }
                }

                // Compares by reference, so every group except the last is followed by a
                // separator.
                if (groups.Last() != menuGroup)
                    toolStripItemCollection.Add(new ToolStripSeparator());
            }
        }
    }

    /// <summary>
    /// Pairs a registered command with the handler given to AddCommandHandler, so popup clicks can
    /// call that handler.
    /// </summary>
    public class ContextMenuCommand
    {
        public OleMenuCommand Command { get; set; }
        public EventHandler Handler { get; set; }
    }
}

/*
 * Manages Visual Studio OLE menu commands and a WinForms popup that mirrors the shared command
 * menu structure. There is one command per engine mode, plus commands that callers register
 * through AddCommandHandler. Engine mode commands are rebuilt from scratch whenever the mode list
 * or current mode changes, but only after InitialiseMenu(Guid) has supplied the command set and a
 * mode list has arrived. Picking a mode command publishes a mode switch event, and
 * BeforeQueryStatus refreshes the command's text and checked state. ShowPopUp copies each
 * registered command's state into popup items and places the popup above the status icon or near
 * the main window's lower-right corner.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Shell;
using nCrunch.VSAddIn;
using nCrunch.VSAddIn.ContextMainMenu;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Client.EngineModes;
using nCrunch.Common.EventPiping;
using System.ComponentModel.Design;
using System.Windows.Forms;
using nCrunch.Client.UI;
using NCrunch.VSAddIn.UI;
using nCrunch.VSAddIn.UI;
using Menu = nCrunch.VSAddIn.ContextMainMenu.Menu;
using Button = nCrunch.VSAddIn.ContextMainMenu.Button;

#endregion

namespace nCrunch.VSIntegration2008
{
    public class VsMenu : IVsMenu
    {
        /// <summary>
        /// Subscribing here means mode lists or switches that arrive before InitialiseMenu(Guid)
        /// are stored, then applied once the command set Guid is known.
        /// </summary>
        public VsMenu()
        {
            EventRouter.SubscribeTo<EngineModeSwitchedInUIEvent>(HandleEvent);
            EventRouter.SubscribeTo<EngineModesChangedEvent>(HandleEvent);
        }

        /// <summary>
        /// Resolved lazily and cached by the MenuCommandService property.
        /// </summary>
        private Microsoft.VisualStudio.Shell.OleMenuCommandService menuCommandService;
        /// <summary>
        /// Holds the commands built for the current mode list, in the same order as engineModes, so
        /// they can be removed from the service before each rebuild.
        /// </summary>
        private readonly IList<Microsoft.VisualStudio.Shell.OleMenuCommand> currentEngineModeOleMenuCommands = new List<Microsoft.VisualStudio.Shell.OleMenuCommand>();
        private IList<EngineMode> engineModes;
        /// <summary>
        /// Null until the first switch event; while null, no engine mode command is marked checked.
        /// </summary>
        private EngineModeId? currentEngineModeId;
        private Guid loadedCommandSetGuid;
        private bool menuInitialised;
        /// <summary>
        /// Pairs each command added through AddCommandHandler with its handler, so popup items can
        /// call the same handler as the VS command.
        /// </summary>
        private readonly IList<ContextMenuCommand> contextMenuCommands = new List<ContextMenuCommand>();
        /// <summary>
        /// True from ShowPopUp until the popup raises Closed.
        /// </summary>
        private bool isPopuOpen = false;

        /// <summary>
        /// Stores the Guid that forms the engine mode command IDs, then builds the commands at once
        /// if a mode list has already arrived.
        /// </summary>
        public void InitialiseMenu(Guid commandSetGuid)
        {
            loadedCommandSetGuid = commandSetGuid;
            menuInitialised = true;
            InitialiseMenu();
        }

        private void HandleEvent(IList<EngineMode> modes)
        {
            engineModes = modes;
            InitialiseMenu();
        }

        private void HandleEvent(EngineModeSwitchedInUIEvent ev)
        {
            currentEngineModeId = ev.EngineModeId;
            InitialiseMenu();
        }

        /// <summary>
        /// Fetched on first use from the package service provider, then reused; the cast requires
        /// the service to be an OleMenuCommandService.
        /// </summary>
        private OleMenuCommandService MenuCommandService
        {
            get
            {
                if (menuCommandService == null)
                    menuCommandService = (OleMenuCommandService) ServiceLocator.Get<IVsPackageServiceProvider>().GetServiceLocal(typeof (IMenuCommandService));
                return menuCommandService;
            }
        }

        /// <summary>
        /// Does nothing until both the command set Guid and a mode list are present, so the callers
        /// can run in any order.
        /// </summary>
        private void InitialiseMenu()
        {
            if (!menuInitialised || engineModes == null)
                return;

            // Removing the old commands first keeps the service from holding two commands with the
            // same ID when the list is rebuilt.
            RemoveEngineModeMenuCommandsAndHandlers();

            var modeIndex = 0;
            foreach (var engineMode in engineModes)
            {
                // IDs are 0x10000 plus the list position, so the third mode gets 0x10002; both
                // handlers subtract 0x10000 to recover the index.
                var menuCommand = new OleMenuCommand(
                    HandlerForMenuCommand, new CommandID(loadedCommandSetGuid, 0x10000 + modeIndex));

                menuCommand.BeforeQueryStatus += HandlerForMenuCommandBeforeQueryStatus;

                menuCommand.Visible = true;
                menuCommand.Enabled = true;

                MenuCommandService.AddCommand(menuCommand);

                currentEngineModeOleMenuCommands.Add(menuCommand);

                modeIndex++;
            }
        }

        private void RemoveEngineModeMenuCommandsAndHandlers()
        {
            currentEngineModeOleMenuCommands.Do(MenuCommandService.RemoveCommand);
            currentEngineModeOleMenuCommands.Clear();
        }

        private void HandlerForMenuCommandBeforeQueryStatus(object sender, EventArgs eventArgs)
        {
            if (sender as OleMenuCommand != null)
                HandlerForMenuCommandBeforeQueryStatus(sender as OleMenuCommand);
        }

        /// <summary>
        /// Both VS commands and popup items land here; a popup item carries its OleMenuCommand in
        /// Tag, so both paths resolve to the same mode index.
        /// </summary>
        private void HandlerForMenuCommand(object sender, EventArgs eventArgs)
        {
            var oleCommand = sender as OleMenuCommand;
            if (oleCommand != null)
                HandlerForMenuCommand(oleCommand);
            var contextMenu = sender as ToolStripMenuItem;
            if (contextMenu != null)
                HandlerForMenuCommand((OleMenuCommand)contextMenu.Tag);
        }

        private void HandlerForMenuCommand(OleMenuCommand menuCommand)
        {
            var modeIndex = menuCommand.CommandID.ID - 0x10000;
            // An index outside the current list, such as a command left over after the list
            // shrank, publishes nothing.
            if (modeIndex >= 0 && modeIndex < engineModes.Count)
                EventRouter.Publish(new EngineModeSwitchedInUIEvent(engineModes[modeIndex].Id, true, null));
        }

        /// <summary>
        /// Runs just before VS shows the command, and PopulatePopup calls it directly so popup
        /// items copy fresh text and checked state.
        /// </summary>
        private void HandlerForMenuCommandBeforeQueryStatus(OleMenuCommand menuCommand)
        {
            var commandIndex = menuCommand.CommandID.ID - 0x10000;
            if (commandIndex < 0 || commandIndex >= engineModes.Count)
                return;
            var associatedEngineMode = engineModes[commandIndex];

            if (currentEngineModeId != null)
            {
                if (associatedEngineMode.Id.Equals(currentEngineModeId))
                    menuCommand.Checked = true;
            }

            // The number shown is one-based: index 0 for a mode named Fast gives "&Engine Mode 1:
            // Fast", and the ampersand makes E the access key.
            menuCommand.Text = "&Engine Mode " + (commandIndex + 1) + ": " + associatedEngineMode.Id.Name;

        }

        /// <summary>
        /// Registers the command with VS and records its handler, so ShowPopUp can build a popup
        /// item that runs the same handler.
        /// </summary>
        public void AddCommandHandler(EventHandler handler, CommandID id, bool visibleByDefault, bool enabledByDefault)
        {
            var menuCommand = new OleMenuCommand(handler, id)
            {
                Visible = visibleByDefault,
                Enabled = enabledByDefault
            };
            MenuCommandService.AddCommand(menuCommand);
            contextMenuCommands.Add(new ContextMenuCommand
            { 
                Command = menuCommand,
                Handler = handler
            });
        }

        /// <summary>
        /// The id must already be registered with the service, because the FindCommand result is
        /// used directly; the same holds for the two setters below.
        /// </summary>
        public void SetMenuCommandEnabledStatus(CommandID id, bool isEnabled)
        {
            MenuCommandService.FindCommand(id).Enabled = isEnabled;
        }

        public void SetMenuCommandVisibility(CommandID id, bool isVisible)
        {
            MenuCommandService.FindCommand(id).Visible = isVisible;
        }

        public void SetMenuCommandCheckedStatus(CommandID id, bool isChecked)
        {
            MenuCommandService.FindCommand(id).Checked = isChecked;
        }

        /// <summary>
        /// Builds a new popup on every call from the CommandsMenuStructure, so each item reflects
        /// the command state at that moment.
        /// </summary>
        public void ShowPopUp()
        {
            CommandsMenuStructure menu = ServiceLocator.Get<CommandsMenuStructure>();

            var popupMenu = new ContextMenuStrip();
            popupMenu.DefaultDropDownDirection = ToolStripDropDownDirection.AboveLeft;
            popupMenu.Closed += PopupMenuClosed;
            PopulatePopup(menu.MainMenu.Groups, popupMenu.Items);
            double vsScalingFactor = ServiceLocator.Get<IUIScaling>().GetScalingFactor(ServiceLocator.Get<IAutomationIntegrator>().GetMainWindowHandle());
            double screenInSystemDpiScaling = ServiceLocator.Get<IUIScaling>().GetSystemDPI();
            // Ratio of VS window scaling to the system value; a factor of 2 against 1 gives 2,
            // which doubles the popup size subtracted from the icon position.
            double scalingRatio = vsScalingFactor/screenInSystemDpiScaling;

            // Set before Show, so IsPopupOpen reports true while the menu is up.
            isPopuOpen = true;
            var colorCoordinator = ServiceLocator.Get<ColorCoordinator>();
            popupMenu.BindColors(colorCoordinator.CurrentForegroundColor, colorCoordinator.CurrentBackgroundColor);
            EventRouter.Publish(new FirstUseNotificationCloseEvent());

            // With the WPF integrator, the popup's lower-right corner sits just above and left of
            // the status icon, using margins scaled by the system value. Without it, the popup
            // sits near the main window's lower-right corner with fixed pixel offsets.
            if (ServiceLocator.Instance.Contains<IVsWpfUIIntegrator>())
            {
                var statusIconLocation = ServiceLocator.Get<IVsWpfUIIntegrator>().GetPositionOfStatusIcon();
                int posX = (int)(statusIconLocation.X - (popupMenu.Width * scalingRatio) - 8 * screenInSystemDpiScaling);
                int posY = (int)(statusIconLocation.Y - (popupMenu.Height * scalingRatio) - 5 * screenInSystemDpiScaling);
                popupMenu.Show(posX, posY);
            }
            else
            {
                var positionArgs = new Win32.RECT();
                Win32.GetWindowRect(ServiceLocator.Get<IAutomationIntegrator>().GetMainWindowHandle(), ref positionArgs);

                int posX = positionArgs.Right - popupMenu.Width - 25;
                int posY = positionArgs.Bottom - popupMenu.Height - 35;
                popupMenu.Show(posX, posY);
            }
        }

        private void PopupMenuClosed(object sender, ToolStripDropDownClosedEventArgs e)
        {
            isPopuOpen = false;
        }

        public bool IsPopupOpen()
        {
            return isPopuOpen;
        }

        /// <summary>
        /// Recurses through the menu structure: submenus become nested items, buttons become items
        /// bound to registered handlers, and groups are split by separators.
        /// </summary>
        private void PopulatePopup(Groups groups, ToolStripItemCollection itemCollection)
        {
            foreach (var group in groups)
            {
                group.SortedMenu.Do(t =>
                {
                    BaseMenuItem menuItem = t;

                    var menu = menuItem as Menu;
                    if (menu != null)
                    {
                        var toolStripMenuItem = new ToolStripMenuItem(menu.MenuText);
                        PopulatePopup(menu.Groups, toolStripMenuItem.DropDownItems);
                        itemCollection.Add(toolStripMenuItem);
                        return;
                    }

                    var button = menuItem as Button;
                    if (button != null)
                    {
                        // The NCrunchSettings button is replaced by one item per engine mode
                        // command. Each item is refreshed first and carries its command in Tag.
                        if (button.Id == "NCrunchSettings")
                        {
                            currentEngineModeOleMenuCommands.Do(y =>
                            {
                                HandlerForMenuCommandBeforeQueryStatus(y);
                                var contextMenuStripItem = new ToolStripMenuItem(y.Text, null, HandlerForMenuCommand)
                                {
                                    Visible = y.Visible,
                                    Enabled = y.Enabled,
                                    Checked = y.Checked,
                                    Tag = y
                                };
                                itemCollection.Add(contextMenuStripItem);
                            });
                            return;
                        }
                        // The EngineModes button produces no popup item.
                        if (button.Id != "EngineModes")
                        {

                            // A button whose command is not registered with the service is left
                            // out of the popup.
                            var command = MenuCommandService.FindCommand(button.Identifier.CommandID);
                            if (command != null)
                            {
                                // Needs exactly one recorded entry for the command; Single throws
                                // if there is none, for example for a command added to the service
                                // other than through AddCommandHandler.
                                var handler = contextMenuCommands.Single(t1 => t1.Command == command);
                                var contextMenuStripItem = new ToolStripMenuItem(button.ButtonText, null, handler.Handler)
                                {
                                    Visible = command.Visible,
                                    Enabled = command.Enabled,
                                    Checked = command.Checked,
                                    ShortcutKeyDisplayString = button.KeyBinding.ToString(),
                                };
                                itemCollection.Add(contextMenuStripItem);
                            }
                        }
                    }
                });
                // Adds a separator after each group except the last one.
                if (groups.Last() != group)
                    itemCollection.Add(new ToolStripSeparator());
            }
        }

        /// <summary>
        /// Hands the new list to the overload that stores it and rebuilds the commands.
        /// </summary>
        private void HandleEvent(EngineModesChangedEvent ev)
        {
            HandleEvent(ev.EngineModes);
        }
    }
}

/*
 * Keeps Visual Studio menu commands and a WinForms popup menu in step with the engine's modes.
 * Event subscriptions supply the mode list and the active mode, and once a command set GUID is
 * given, each change rebuilds one OleMenuCommand per mode. Other commands are registered together
 * with their handlers, so ShowPopUp can rebuild the shared command structure as a context menu
 * wired to the same handlers and mode commands. A mode chosen from either menu is published as an
 * event, and that event flows back into this class.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;
using nCrunch.Client.EngineModes;
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using NCrunch.VSAddIn.UI;
using nCrunch.VSAddIn;
using nCrunch.VSAddIn.UI;
using nCrunch.VSAddIn.ContextMainMenu;
using Menu = nCrunch.VSAddIn.ContextMainMenu.Menu;
using Button = nCrunch.VSAddIn.ContextMainMenu.Button;

namespace nCrunch.VSIntegration2008
{
    public class VsMenu : IVsMenu
    {
        /// <summary>
        /// Engine mode commands now registered with the menu service, in mode order; they are
        /// removed and rebuilt on every refresh.
        /// </summary>
        private readonly IList<OleMenuCommand> commands = new List<OleMenuCommand>();
        /// <summary>
        /// Non-mode commands paired with their handlers, so popup items can call a handler
        /// directly.
        /// </summary>
        private readonly IList<ContextMenuCommand> handlerCommands = new List<ContextMenuCommand>();
        private OleMenuCommandService menuCommandService;
        private IList<EngineMode> currentModes;
        private EngineModeId? activeModeId;

        private Guid commandSetGuid;
        private bool commandSetGuidAssigned;
        /// <summary>
        /// True from ShowPopUp until the popup's Closed event fires.
        /// </summary>
        private bool isMenuOpen;

        public VsMenu()
        {
            // A mode switch published by this class also arrives through this subscription.
            EventRouter.SubscribeTo<EngineModeSwitchedInUIEvent>(OnEngineModeChanged, EventSubscriptionThread.UIFireAndForget);
            EventRouter.SubscribeTo<EngineModesChangedEvent>(OnEngineModesChanged, EventSubscriptionThread.UIFireAndForget);
        }

        /// <summary>
        /// Mode commands can't be built before the GUID is known, so any modes received earlier are
        /// applied here.
        /// </summary>
        public void InitialiseMenu(Guid commandSetGuid)
        {
            this.commandSetGuid = commandSetGuid;
            commandSetGuidAssigned = true;
            RefreshEngineModesMenu();
        }

        private void OnEngineModesChanged(IList<EngineMode> engineModes)
        {
            currentModes = engineModes;
            RefreshEngineModesMenu();
        }

        private void OnEngineModeChanged(EngineModeSwitchedInUIEvent uiEvent)
        {
            activeModeId = uiEvent.EngineModeId;
            RefreshEngineModesMenu();
        }

        /// <summary>
        /// Looked up once from the package's service provider and then cached; the cast assumes the
        /// service is an OleMenuCommandService.
        /// </summary>
        private OleMenuCommandService MenuService()
        {
            return menuCommandService ?? (menuCommandService = (OleMenuCommandService)ServiceLocator.Get<IVsPackageServiceProvider>().GetServiceLocal(typeof(IMenuCommandService)));
        }

        private void RefreshEngineModesMenu()
        {
            // Both the GUID and a mode list are needed, so whichever arrives last triggers the
            // first build.
            if (!commandSetGuidAssigned || currentModes == null)
                return;

            // Old commands are removed first, so their IDs are free before the same range is
            // registered again.
            RemoveEngineModes();

            for (var index = 0; index < currentModes.Count; index++)
            {
                // IDs start at 0x0010000 and follow the mode index, e.g. the third mode (index 2)
                // gets 0x0010002; the handlers subtract the base to find the mode.
                var command = new OleMenuCommand(OnEngineModeMenuCommandChanged, new CommandID(commandSetGuid, 0x0010000 + index));
                // Text and checked state are filled in when Visual Studio queries the command's
                // status.
                command.BeforeQueryStatus += ModeChanged;
                command.Visible = true;
                command.Enabled = true;
                MenuService().AddCommand(command);
                commands.Add(command);
            }
        }

        private void RemoveEngineModes()
        {
            commands.Do(c => MenuService().RemoveCommand(c));
            commands.Clear();
        }

        /// <summary>
        /// Invoked by Visual Studio with the command as sender, and by popup items whose Tag holds
        /// the command.
        /// </summary>
        private void OnEngineModeMenuCommandChanged(object sender, EventArgs e)
        {
            var command = sender as OleMenuCommand;
            if (command != null)
                ExecuteEngineModeChange(command);

            var menuItem = sender as ToolStripMenuItem;
            if (menuItem != null)
                ExecuteEngineModeChange((OleMenuCommand)menuItem.Tag);
        }

        private void ExecuteEngineModeChange(OleMenuCommand command)
        {
            var modeIndex = command.CommandID.ID - 0x0010000;
            // An ID outside the current list, e.g. one left over after the modes shrank, is
            // ignored.
            if (modeIndex < 0 || modeIndex >= currentModes.Count)
                return;

            // This class also receives the event, so the active mode is recorded and the commands
            // are rebuilt.
            EventRouter.Publish(new EngineModeSwitchedInUIEvent(currentModes[modeIndex].Id));
        }

        /// <summary>
        /// Labels a mode command with its one-based position and name, e.g. index 0 named Fast
        /// gives "1 Fast", and checks it when it is the active mode.
        /// </summary>
        private void ModeChanged(object sender, EventArgs e)
        {
            var command = sender as OleMenuCommand;
            if (command == null)
                return;

            var modeIndex = command.CommandID.ID - 0x0010000;
            if (modeIndex < 0 || modeIndex >= currentModes.Count)
                return;

            var tag = currentModes[modeIndex];
            command.Text = (modeIndex + 1) + " " + tag.Id.Name;

            if (activeModeId != null && tag.Id.Equals(activeModeId.Value))
                command.Checked = true;
        }

        /// <summary>
        /// Registers a command and remembers its handler; AddGroup later expects exactly one entry
        /// per CommandID.
        /// </summary>
        public void AddCommandHandler(EventHandler handler, CommandID id, bool visibleByDefault, bool enabledByDefault)
        {
            var command = new OleMenuCommand(handler, id) { Visible = visibleByDefault, Enabled = enabledByDefault };
            MenuService().AddCommand(command);
            handlerCommands.Add(new ContextMenuCommand
                                {
                                    Command = command,
                                    Handler = handler
                                });
        }

        public void SetMenuCommandEnabledStatus(CommandID id, bool isEnabled)
        {
            // The ID must already be registered, since FindCommand gives null for unknown IDs.
            MenuService().FindCommand(id).Enabled = isEnabled;
        }

        public void SetMenuCommandVisibility(CommandID id, bool isVisible)
        {
            MenuService().FindCommand(id).Visible = isVisible;
        }

        public void SetMenuCommandCheckedStatus(CommandID id, bool isChecked)
        {
            MenuService().FindCommand(id).Checked = isChecked;
        }

        /// <summary>
        /// Builds the popup afresh from the shared command structure each time it opens, then
        /// places it above-left of the status icon or near the bottom-right of the main window.
        /// </summary>
        public void ShowPopUp()
        {
            var mainMenu = ServiceLocator.Get<CommandsMenuStructure>();

            var menu = new ContextMenuStrip();
            menu.DefaultDropDownDirection = ToolStripDropDownDirection.AboveLeft;
            menu.Closed += OnPopUpClosed;
            
            AddGroup(mainMenu.MainMenu.Groups, menu.Items);

            var windowHwnd = ServiceLocator.Get<IAutomationIntegrator>().GetMainWindowHandle();

            var currentUiScaling = ServiceLocator.Get<IUIScaling>().GetScalingFactor(windowHwnd);
            var systemDpi = ServiceLocator.Get<IUIScaling>().GetSystemDpi();
            // Ratio of the window's scaling to the system's; when both are 1.5 it is 1, so the
            // menu size is used as is while the gaps still scale, e.g. 8 * 1.5 = 12 pixels
            // horizontally.
            var scalingCorrectionFactor = currentUiScaling / systemDpi;

            isMenuOpen = true;

            var colorCoordinator = ServiceLocator.Get<ColorCoordinator>();
            menu.BindColors(colorCoordinator.CurrentForegroundColor, colorCoordinator.CurrentBackgroundColor);

			EventRouter.Publish(new FirstUseNotificationCloseEvent());

            int x, y;
            // Without the WPF integrator there is no status icon position, so fixed pixel offsets
            // from the window's bottom-right corner are used.
            if (ServiceLocator.Instance.Contains<IVsWpfUIIntegrator>())
            {
                var iconPosition = ServiceLocator.Get<IVsWpfUIIntegrator>().GetPositionOfStatusIcon();

                // Puts the menu's right and bottom edges just left of and above the icon position.
                x = (int)(iconPosition.X - menu.Width * scalingCorrectionFactor - 8 * systemDpi);
                y = (int)(iconPosition.Y - menu.Height * scalingCorrectionFactor - 5 * systemDpi);
            }
            else
            {
                Win32.RECT rect = default(Win32.RECT);
                Win32.GetWindowRect(windowHwnd, ref rect);

                x = rect.Right - menu.Width - 25;
                y = rect.Bottom - menu.Height - 35;
            }

            menu.Show(x, y);
        }

        public bool IsPopupOpen()
        {
            return isMenuOpen;
        }

        /// <summary>
        /// Recursively turns menu groups into ToolStrip items: submenus recurse, the engine-mode
        /// placeholder expands into one item per mode command, the NCrunchContextMenu button is
        /// skipped, and other buttons become items wired to their stored handlers.
        /// </summary>
        private void AddGroup(Groups groups, ToolStripItemCollection parent)
        {
            foreach (var group in groups)
            {
                foreach (var menuItem in group.SortedMenu)
                {
                    var subMenu = menuItem as Menu;
                    if (subMenu != null)
                    {
                        var menu = new ToolStripMenuItem(subMenu.MenuText);
                        AddGroup(subMenu.Groups, menu.DropDownItems);
                        parent.Add(menu);
                        continue;
                    }

                    var button = menuItem as Button;
                    if (button == null)
                        continue;

                    if (button.Id == "NCrunch2k5EngineModeGroup")
                    {
                        foreach (var command in commands)
                        {
                            // The popup doesn't raise BeforeQueryStatus, so text and checked state
                            // are refreshed by calling the handler directly.
                            ModeChanged(command, null);
                            var menu = new ToolStripMenuItem(command.Text, null, OnEngineModeMenuCommandChanged) { Visible = command.Visible, Enabled = command.Enabled, Checked = command.Checked, Tag = command };
                            parent.Add(menu);
                        }
                        continue;
                    }

                    if (button.Id != "NCrunchContextMenu")
                    {
                        var commandId = MenuService().FindCommand(button.Identifier.CommandID);
                        // Buttons whose command was never registered are left out.
                        if (commandId == null)
                            continue;

                        // Single throws unless exactly one stored handler entry has this ID.
                        var realCommand = handlerCommands.Single(c => c.Command.CommandID.Equals(button.Identifier.CommandID));

                        // State is taken from the registered command, so earlier setter calls show
                        // up here; concatenating with an empty string turns a null key binding
                        // into an empty one.
                        var menu = new ToolStripMenuItem(button.ButtonText, null, realCommand.Handler) { Visible = commandId.Visible, Enabled = commandId.Enabled, Checked = commandId.Checked, ShortcutKeyDisplayString = button.KeyBinding + "" };
                        parent.Add(menu);
                    }
                }

                // Separators go between groups, not after the last group.
                if (groups.Last() != group)
                    parent.Add(new ToolStripSeparator());
            }
        }

        /// <summary>
        /// Unwraps the event and passes its list to the list overload.
        /// </summary>
        private void OnEngineModesChanged(EngineModesChangedEvent engineModesChangedEvent)
        {
            OnEngineModesChanged(engineModesChangedEvent.EngineModes);
        }

        private void OnPopUpClosed(object sender, ToolStripDropDownClosedEventArgs e)
        {
            // Lets IsPopupOpen report false once the menu is dismissed.
            isMenuOpen = false;
        }
    }
}

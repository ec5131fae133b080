/*
 * Builds WinForms context menus from contextual commands and routes their execution through the
 * event router. The constructor instantiates every IContextualCommand type in this assembly and
 * subscribes to CommandExecutedEvent. A menu is built in stages. Derived TestNames are added to
 * the context, and commands whose types match the context are sorted. Commands with an image that
 * pass CanExecute are turned into a ContextMenuDescription tree, which is then built into a strip
 * or taken from a cache. Each item's Tag holds a CommandExecutedEvent; clicking it publishes that
 * event, and the subscriber runs the command. The programmatic execute paths publish the same
 * event, so every execution passes through executeCommandOnCoreThread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Client.Model;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Client.UI.ContextualCommands.Commands;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI.ContextualCommands
{
    public class ContextualCommandController : IContextualCommandController
    {
        /// <summary>
        /// Holds strips keyed by description key, created with the value 100.
        /// </summary>
        private readonly ContextMenuStripCache _contextMenuStripCache;
        /// <summary>
        /// Captured once from the first strip that has items (0 means not yet captured). Later
        /// strips scale from this base, so scaling never compounds.
        /// </summary>
        private float _originalFontSize;
        /// <summary>
        /// Filled once by registerCommands; the lookups by type below use Single, so each command
        /// type appears once.
        /// </summary>
        private IContextualCommand[] _registeredCommands; 

        public ContextualCommandController()
        {
            registerCommands();

            EventRouter.SubscribeTo<CommandExecutedEvent>(executeCommandOnCoreThread);
            _contextMenuStripCache = new ContextMenuStripCache(100);
        }

        private void registerCommands()
        {
            // Each implementing type is created with Activator.CreateInstance, so every
            // implementer needs a parameterless constructor.
            _registeredCommands = GetType()
                .Assembly
                .GetTypes()
                .Where(t => t.GetInterface(typeof(IContextualCommand).FullName, false) != null)
                .Select(Activator.CreateInstance)
                .Cast<IContextualCommand>()
                .ToArray();
        }

        /// <summary>
        /// Adds the TestName of each SimplifiedTest that is not already in the context, so commands
        /// applicable to TestName also match. For example, with tests A and B and A already
        /// present, only B's name is added.
        /// </summary>
        private void addDerivedObjectsToContext(CommandContext context)
        {
            var tests = context.GetObjectsOfTypes(typeof(SimplifiedTest));

            if (tests.Length != 0)
            {
                var existingTestNamesInContext = context.GetObjectsOfTypes(typeof(TestName)).ToHashSet();

                context.AddObjects(tests
                    .Cast<SimplifiedTest>()
                    .Select(t => t.TestName)
                    .Where(t => ! existingTestNamesInContext.Contains(t))
                    .ToList());
            }
        }

        public ContextMenuStrip GetContextMenuForContext(CommandContext context, bool useCache = true, double scalingFactor = 1, double systemDpi = 1)
        {
            addDerivedObjectsToContext(context);

            // Commands with no Image are left out of menus but can still run through
            // ExecuteContextualCommand.
            var commandsWithValidImages = getApplicableCommandsInReverseOrderOfPrecedence(context)
                .Where(c => c.Image != null);

            var description = buildContextMenuStripDescription(commandsWithValidImages, context, scalingFactor, systemDpi);

            if (!useCache)
                return createContextMenuStripFromDescription(description);

            return createOrFetchContextMenuFromCacheBasedOn(description);
        }

        private ContextMenuStrip createOrFetchContextMenuFromCacheBasedOn(ContextMenuDescription description)
        {
            var key = description.Key;

            // A cached strip keeps its items, and only the Tags are replaced, because they hold
            // events bound to the current context.
            if (_contextMenuStripCache.KeyExists(key))
            {
                var cachedInstance = _contextMenuStripCache.Fetch(key);
                refitMenuItemTagValues(cachedInstance.Items, description);
                return cachedInstance;
            }

            var instance = createContextMenuStripFromDescription(description);
            _contextMenuStripCache.Add(key, instance);
            return instance;
        }

        /// <summary>
        /// Walks the cached items and the description in step by index, recursing into drop-downs;
        /// it throws when the names differ.
        /// </summary>
        private void refitMenuItemTagValues(ToolStripItemCollection cachedMenuItems, ContextMenuDescription description)
        {
            for (int index = 0; index < cachedMenuItems.Count; index++)
            {
                var menuItem = (ToolStripMenuItem) cachedMenuItems[index];
                var correspondingDescription = description.SubItems[index];

                if (correspondingDescription.Name != menuItem.Text)
                    throw new Exception("Menu item cache mismatch ('" + correspondingDescription.Name + "' != '" + menuItem.Text + "')");

                menuItem.Tag = correspondingDescription.Tag;
                refitMenuItemTagValues(menuItem.DropDownItems, correspondingDescription);
            }
        }

        private ContextMenuStrip createContextMenuStripFromDescription(ContextMenuDescription description)
        {
            var strip = new NoTaskbarContextMenuStrip {ShowImageMargin = true};

            foreach (var subItem in description.SubItems)
                createSubmenuFromDescription(subItem, strip);

            if (strip.Items.Count > 0)
            {
                if (_originalFontSize == default)
                    _originalFontSize = strip.Items[0].Font.Size;

                // These values come from the first top-level description and fall back to 1 only
                // when there are none. For example, base 9 with scaling 2 and DPI 1 gives 18; with
                // scaling and DPI both 1.5 it stays at 9.
                var scalingFactor = (float)(description.SubItems.FirstOrDefault()?.ScalingFactor ?? 1);
                var systemDpi = (float)(description.SubItems.FirstOrDefault()?.SystemDpi ?? 1);

                var fontSizeScalingFactor = scalingFactor / systemDpi;

                // Only the first item is resized and set in bold.
                strip.Items[0].Font = new Font(strip.Items[0].Font.FontFamily, _originalFontSize * fontSizeScalingFactor, FontStyle.Bold);
            }

            // The auto-close timer is attached only when EnvironmentHelper.IsRider is true.
            if (EnvironmentHelper.IsRider)
                hookupAutoCloseTimer(strip);
            
            return strip;
        }

        ///<summary>When a mouse leaves the strip and doesn't return within 1.5s, close it.</summary>
        private static void hookupAutoCloseTimer(NoTaskbarContextMenuStrip strip)
        {
            var timer = new Timer {Enabled = false, Interval = 1500};
            strip.MouseLeave += (sender, args) => timer.Start();
            strip.MouseEnter += (sender, args) => timer.Stop();
            timer.Tick += (sender, args) =>
            {
                // The strip stays open while the cursor is over it or over a visible drop-down of
                // a top-level item.
                if (strip.Bounds.Contains(Cursor.Position))
                    return;

                foreach (var dropDownItem in strip.Items.OfType<ToolStripMenuItem>())
                    if (dropDownItem.DropDown.Visible && dropDownItem.DropDown.Bounds.Contains(Cursor.Position))
                        return;

                strip.Close();
                timer.Stop();
            };
        }

        private void createSubmenuFromDescription(ContextMenuDescription subItem, ContextMenuStrip strip)
        {
            // Only two levels are built: top items and their direct drop-down items.
            var stripItem = new ToolStripMenuItem(subItem.Name, subItem.Image);

            if (subItem.HasEvent)
                stripItem.Click += subItem.Click;

            foreach (var subMenuDescription in subItem.SubItems)
            {
                var subMenuItem = stripItem.DropDownItems.Add(subMenuDescription.Name, subMenuDescription.Image);

                if (subMenuDescription.HasEvent)
                    subMenuItem.Click += subMenuDescription.Click;

                subMenuItem.Tag = subMenuDescription.Tag;
            }

            stripItem.Tag = subItem.Tag;
            strip.Items.Add(stripItem);
        }

        private ContextMenuDescription buildContextMenuStripDescription(IEnumerable<IContextualCommand> applicableCommands, CommandContext context, double scalingFactor, double systemDpi)
        {
            var contextMenuDescription = new ContextMenuDescription();

            foreach (var command in applicableCommands)
            {
                // Each command sees only the objects of its own applicable types.
                var objectsApplicableToCommand = context.GetObjectsOfTypes(command.GetApplicableContextualObjectTypes());

                if (command.CanExecute(objectsApplicableToCommand))
                    addCommandToMenuDescription(context, command, contextMenuDescription, objectsApplicableToCommand, scalingFactor, systemDpi);
            }

            return contextMenuDescription;
        }

        private void addCommandToMenuDescription(CommandContext context, IContextualCommand command, ContextMenuDescription contextMenuDescription, object[] objectsApplicableToCommand, double scalingFactor, double systemDpi)
        {
            var embeddedSubmenuData = command.GetSubmenuData();

            var name = command.GetName(objectsApplicableToCommand, prepareAdjectiveForSentence(context.Adjective));

            var menuDescription = new ContextMenuDescription
            {
                Name = name,
                Image = command.Image,
                ScalingFactor = scalingFactor,
                SystemDpi = systemDpi
            };
            
            // Submenu commands go at the start of a shared parent item, which is created at the
            // end of the top level.
            if (isCommandASubmenu(command))
            {
                var parentDescription = createOrRetrieveParentContextMenuDescription(command, contextMenuDescription);

                // An item with embedded submenu data gets no click handler; its child items carry
                // the handlers instead.
                if (!has(embeddedSubmenuData))
                {
                    menuDescription.Click += menuOptionClicked;
                    menuDescription.HasEvent = true;
                }

                parentDescription.AddToBeginning(menuDescription);
            }
            else
            {
                if (!has(embeddedSubmenuData))
                {
                    menuDescription.Click += menuOptionClicked;
                    menuDescription.HasEvent = true;
                }

                contextMenuDescription.AddToBeginning(menuDescription);
            }
            
            if (has(embeddedSubmenuData))
            {
                // Children are ordered by key, and each Tag holds the value that
                // submenuOptionClicked puts into the context.
                foreach (var subCommand in embeddedSubmenuData.OrderBy(d => d.Key))
                {
                    menuDescription.AddToEnd(new ContextMenuDescription
                    {
                        Name = subCommand.Key,
                        Click = submenuOptionClicked,
                        HasEvent = true,
                        Tag = subCommand.Value
                    });
                }
            }

            menuDescription.Tag = new CommandExecutedEvent(command, context);
        }

        private static ContextMenuDescription createOrRetrieveParentContextMenuDescription(IContextualCommand command, ContextMenuDescription description)
        {
            if (!description.HasItem(command.SubmenuName))
            {
                // The parent gets a NullEvent tag and no click handler, so clicking it publishes
                // nothing.
                var parentDescription = new ContextMenuDescription { Name = command.SubmenuName, Tag = new NullEvent() };
                description.AddToEnd(parentDescription);
            }

            return description.GetItem(command.SubmenuName);
        }

        private static bool has(IDictionary<string, object> embeddedSubmenuData) =>
            embeddedSubmenuData != null;

        private static bool isCommandASubmenu(IContextualCommand command) =>
            command.SubmenuName != null;

        private IOrderedEnumerable<IContextualCommand> getApplicableCommandsInReverseOrderOfPrecedence(CommandContext context)
        {
            var contextualTypes = context.GetObjectTypesInContext();
            // For example, a context holding a SelectedDocumentLine and a SimplifiedTest matches
            // both break commands, and they are ordered by Precedence, highest first.
            return _registeredCommands.Where(c => contextualTypes.Any(t => c.GetApplicableContextualObjectTypes().Contains(t))).OrderByDescending(c => c.Precedence);
        }

        /// <summary>
        /// For example, null gives " " and "failing" gives " failing ".
        /// </summary>
        private string prepareAdjectiveForSentence(string adjective) =>
            string.IsNullOrEmpty(adjective) ? " " : " " + adjective + " ";

        private void submenuOptionClicked(object sender, EventArgs e)
        {
            var menuItem = (ToolStripMenuItem)sender;
            // The owning item's Tag holds the command's event, whose context is changed here
            // before publishing.
            var menu = (CommandExecutedEvent)menuItem.OwnerItem.Tag;
            
            // Any context object of the value's exact runtime type is replaced by the chosen
            // value.
            menu.Context.RemoveObjectOfType(menuItem.Tag.GetType());
            menu.Context.WithObject(menuItem.Tag);

            menuOptionClicked(menuItem.OwnerItem, null);
        }

        /// <summary>
        /// The Tag must be a RoutedEvent, or the cast throws.
        /// </summary>
        private void menuOptionClicked(object sender, EventArgs e) =>
            EventRouter.Publish((RoutedEvent)((ToolStripMenuItem) sender).Tag);

        public void ExecuteContextualCommand<CommandType>(CommandContext context) where CommandType : IContextualCommand =>
            ExecuteContextualCommand(typeof(CommandType), context);

        public void ExecuteContextualCommand(Type commandType, CommandContext context)
        {
            addDerivedObjectsToContext(context);
            // Single throws if the type was not registered.
            var command = _registeredCommands.Single(c => c.GetType() == commandType);
            var objectsApplicableToCommand = context.GetObjectsOfTypes(command.GetApplicableContextualObjectTypes());

            if (command.CanExecute(objectsApplicableToCommand))
                EventRouter.Publish(new CommandExecutedEvent(command, context));
        }

        public bool CanExecuteCommand<CommandType>(CommandContext context) where CommandType : IContextualCommand
        {
            var command = _registeredCommands.Single(c => c.GetType() == typeof(CommandType));
            addDerivedObjectsToContext(context);
            var objectsApplicableToCommand = context.GetObjectsOfTypes(command.GetApplicableContextualObjectTypes());
            return command.CanExecute(objectsApplicableToCommand);
        }

        public void ExecuteDefaultCommand(CommandContext context)
        {
            addDerivedObjectsToContext(context);
            var applicableCommands = getApplicableCommandsInReverseOrderOfPrecedence(context);
            // In descending order, LastOrDefault picks the executable command with the lowest
            // precedence. Nothing runs when none qualifies.
            var command = applicableCommands.LastOrDefault(c => c.CanExecute(context.GetObjectsOfTypes(c.GetApplicableContextualObjectTypes())));
            if (command != null)
                ExecuteContextualCommand(command.GetType(), context);
        }

        private void executeCommandOnCoreThread(CommandExecutedEvent e)
        {
            // Objects are filtered from the context at execution time, so values inserted by a
            // submenu click are included.
            var applicableContextObjects = e.Context.GetObjectsOfTypes(e.Command.GetApplicableContextualObjectTypes());
            e.Command.Execute(applicableContextObjects);
        }

        /// <summary>
        /// Serves both as a menu item Tag and as the published event that carries the command and
        /// its context.
        /// </summary>
        private class CommandExecutedEvent : RoutedEvent
        {
            public CommandExecutedEvent(IContextualCommand command, CommandContext context)
            {
                Command = command;
                Context = context;
            }

            public IContextualCommand Command { get; }
            public CommandContext Context { get; }

            protected override string GetEventSummary() =>
                Command.GetType().FullName;
        }

        private class NullEvent : RoutedEvent
        {
            protected override string GetEventSummary() =>
                null;
        }
        
        private class NoTaskbarContextMenuStrip : ContextMenuStrip
        {
            /// <summary>
            /// WinForms reads these parameters when it creates the window handle.
            /// </summary>
            protected override CreateParams CreateParams
            {
                get
                {
                    var cp = base.CreateParams;
                    cp.ExStyle |= 0x80; // WS_EX_TOOLWINDOW: Prevents the top level item to show up in the taskbar
                    return cp;
                }
            }
        }
    }
}

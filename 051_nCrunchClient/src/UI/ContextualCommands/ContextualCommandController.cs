/*
 * Builds WinForms context menus from the contextual commands found in this assembly and runs those
 * commands through routed events. Each request first adds test names to the context. It then keeps
 * the commands whose object types appear and whose CanExecute passes, turns them into a
 * ContextMenuDescription tree, and creates or reuses a cached strip for that tree. Each menu
 * item's Tag holds a CommandExecutedEvent: a click publishes it, and the core-thread handler calls
 * the command's Execute with the objects of its types. Default and explicit execution skip the
 * menu but go through the same event.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Client.Model;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Common;
using nCrunch.Common.EventPiping;

#endregion

namespace nCrunch.Client.UI.ContextualCommands
{
    public class ContextualCommandController : IContextualCommandController
    {
        /// <summary>
        /// Filled once by the constructor with one instance per command type; every lookup and menu
        /// build reads it.
        /// </summary>
        private IContextualCommand[] _registeredCommands;

        private readonly ContextMenuStripCache _contextMenuStripCache;

        /// <summary>
        /// Font size of the first menu item as first seen, kept so each later strip scales from it
        /// rather than from an already scaled font; zero means it has not been captured yet.
        /// </summary>
        private float _originalFontSize = 0;

        #region Nested classes

        private class NoTaskbarContextMenuStrip : ContextMenuStrip
        {
            #region Protected properties

            protected override CreateParams CreateParams
            {
                get
                {
                    var outERule = base.CreateParams;

                    // Adds one extended window style bit to the native window before it is
                    // created.
                    outERule.ExStyle |= 0x80;

                    return outERule;
                }
            }

            #endregion
        }

        /// <summary>
        /// Carries a command together with the full context; it sits in a menu item's Tag and is
        /// published on click or by the execute methods.
        /// </summary>
        private class CommandExecutedEvent : RoutedEvent
        {
            public CommandExecutedEvent(IContextualCommand command, CommandContext context)
            {
                Command = command;
                Context = context;
            }

            #region Public properties

            public IContextualCommand Command { get; }

            public CommandContext Context { get; }

            #endregion

            #region Protected methods

            protected override string GetEventSummary() => Command.GetType().FullName;

            #endregion
        }

        /// <summary>
        /// Tag for submenu parent items, which hold no command of their own.
        /// </summary>
        private class NullEvent : RoutedEvent
        {
            #region Protected methods

            protected override string GetEventSummary() => null;

            #endregion
        }

        #endregion

        #region Constructors

        public ContextualCommandController()
        {
            registerCommands();

            // Execution is deferred to the core thread: publishers only raise the event, and
            // executeCommandOnCoreThread runs the command.
            EventRouter.SubscribeTo<CommandExecutedEvent>(executeCommandOnCoreThread, EventSubscriptionThread.Core, null, 0);

            _contextMenuStripCache = new ContextMenuStripCache(100);
        }

        #endregion

        #region Private methods

        private void registerCommands()
        {
            // Instantiates every type in this assembly that implements IContextualCommand, so each
            // such type needs a constructor that Activator.CreateInstance can call without
            // arguments.
            _registeredCommands =
                GetType()
                    .Assembly
                    .GetTypes()
                    .Where(t => t.GetInterface(typeof(IContextualCommand).FullName, false) != null)
                    .Select(Activator.CreateInstance)
                    .Cast<IContextualCommand>()
                    .ToArray();
        }

        /// <summary>
        /// Adds each selected test's TestName so that commands accepting TestName apply too; names
        /// already in the context are skipped, so repeating the call adds nothing.
        /// </summary>
        private void addDerivedObjectsToContext(CommandContext context)
        {
            var simplifiedTests = context.GetObjectsOfTypes(typeof (SimplifiedTest));
            if (simplifiedTests.Length == 0)
                return;

            var existingTestNamesInContext = context.GetObjectsOfTypes(typeof (TestName)).ToHashSet();

            var newTestNames = simplifiedTests
                .Cast<SimplifiedTest>()
                .Select(t => (object)t.TestName)
                .Where(t => !existingTestNamesInContext.Contains(t))
                .ToList();

            context.AddObjects(newTestNames);
        }

        public ContextMenuStrip GetContextMenuForContext(CommandContext context, bool useCache = true, double scalingFactor = 1.0, double systemDpi = 1.0)
        {
            addDerivedObjectsToContext(context);

            // Commands without an image never appear in menus, though they can still run through
            // the execute methods.
            var applicableCommands = getApplicableCommandsInReverseOrderOfPrecedence(context)
                .Where(c => c.Image != null);

            var description = buildContextMenuStripDescription(applicableCommands, context, scalingFactor, systemDpi);

            if (!useCache)
                return createContextMenuStripFromDescription(description);

            return createOrFetchContextMenuFromCacheBasedOn(description);
        }

        private ContextMenuStrip createOrFetchContextMenuFromCacheBasedOn(ContextMenuDescription description)
        {
            // Descriptions with the same key share one strip; on a hit only the tags are
            // refreshed, because the tags carry this call's context.
            var cacheKey = description.Key;

            if (_contextMenuStripCache.KeyExists(cacheKey))
            {
                var menu = _contextMenuStripCache.Fetch(cacheKey);
            
                refitMenuItemTagValues(menu.Items, description);

                return menu;
            }

            var contextMenuStrip = createContextMenuStripFromDescription(description);

            _contextMenuStripCache.Add(cacheKey, contextMenuStrip);

            return contextMenuStrip;
        }

        private void refitMenuItemTagValues(ToolStripItemCollection cachedMenuItems, ContextMenuDescription description)
        {
            /*
             * Important: Adding things to a ToolStrip items container can break the behavior of the container, particularly for menu strips
             * which show immediately when the mouse moves over them. Instead, when fetching from the cache, we must carefully insert
             * the tag values so that they will update.
             */

            for (var i = 0; i < cachedMenuItems.Count; i++)
            {
                var toolStripMenuItem = (ToolStripMenuItem)cachedMenuItems[i];
                // Items and descriptions are paired by index, so the cached strip must have been
                // built from a description with the same order.
                var submenuDescription = description.SubItems[i];

                if (submenuDescription.Name != toolStripMenuItem.Text)
                    throw new Exception("Menu item cache mismatch ('" + submenuDescription.Name + "' != '" + toolStripMenuItem.Text + "')");

                // Swaps in this request's CommandExecutedEvent or submenu value so that a click
                // acts on the current context rather than the cached one.
                toolStripMenuItem.Tag = submenuDescription.Tag;

                refitMenuItemTagValues(toolStripMenuItem.DropDownItems, submenuDescription);
            }
        }

        private ContextMenuStrip createContextMenuStripFromDescription(ContextMenuDescription description)
        {
            var strip = new NoTaskbarContextMenuStrip { ShowImageMargin = true };

            foreach (var subItem in description.SubItems)
                createSubmenuFromDescription(subItem, strip);

            if (strip.Items.Count > 0)
            {
                if (_originalFontSize == 0)
                    _originalFontSize = strip.Items[0].Font.Size;
                var scalingFactor = (float?)description.SubItems.FirstOrDefault()?.ScalingFactor ?? 1.0f;
                var systemDpi = (float?)description.SubItems.FirstOrDefault()?.SystemDpi ?? 1.0f;
                // The extra scaling is the ratio of the two values: for example, 1.5 over 1.25
                // gives 1.2, which turns a 9pt font into a bold 10.8pt one. Only the first item is
                // resized.
                var additionalScaling = scalingFactor / systemDpi;
                strip.Items[0].Font = new System.Drawing.Font(strip.Items[0].Font.FontFamily, _originalFontSize * additionalScaling, System.Drawing.FontStyle.Bold);
            }

            // Under Rider the strip gets a timer that closes it once the mouse has stayed away.
            if (EnvironmentHelper.IsRider)
                hookupAutoCloseTimer(strip);

            return strip;
        }

        private static void hookupAutoCloseTimer(NoTaskbarContextMenuStrip strip)
        {
            // Leaving the strip starts a 1.5 second countdown and re-entering stops it. The tick
            // closes the strip unless the cursor is inside it or inside a visible first-level
            // drop-down, in which case the timer keeps ticking and checks again.
            var selfClosingTimer = new Timer {Enabled = false, Interval = 1500};

            strip.MouseLeave += (sender, args) => selfClosingTimer.Start();

            strip.MouseEnter += (sender, args) => selfClosingTimer.Stop();

            selfClosingTimer.Tick += (sender, args) =>
            {
                //the mouse moved back into the menu, do not close!
                if (strip.Bounds.Contains(Cursor.Position))
                    return;

                var toolStripMenuItems = strip.Items.OfType<ToolStripMenuItem>();

                foreach (var toolStripMenuItem in toolStripMenuItems)
                {
                    var dropDownIsVisible = toolStripMenuItem.DropDown.Visible;
                    if (dropDownIsVisible)
                    {
                        var dropDownContainsTheMouse = toolStripMenuItem.DropDown.Bounds.Contains(Cursor.Position);
                        if (dropDownContainsTheMouse)
                            return;
                    }
                }

                //mouse moved away for awhile, close...
                strip.Close();
                selfClosingTimer.Stop();
            };
        }

        private void createSubmenuFromDescription(ContextMenuDescription subItem, ContextMenuStrip strip)
        {
            // Builds a top-level item and one level of children from the description. Handlers
            // attach only where HasEvent is set, and tags are copied so that refitting can later
            // replace them.
            var menuItem = new ToolStripMenuItem(subItem.Name, subItem.Image);

            if (subItem.HasEvent)
                menuItem.Click += subItem.Click;

            foreach (var subSubItem in subItem.SubItems)
            {
                var childItem = menuItem.DropDownItems.Add(subSubItem.Name, subSubItem.Image);

                if (subSubItem.HasEvent)
                    childItem.Click += subSubItem.Click;

                childItem.Tag = subSubItem.Tag;
            }

            menuItem.Tag = subItem.Tag;
            
            strip.Items.Add(menuItem);
        }

        private ContextMenuDescription buildContextMenuStripDescription(
            IEnumerable<IContextualCommand> applicableCommands, 
            CommandContext context, 
            double scalingFactor, 
            double systemDpi)
        {
            var description = new ContextMenuDescription();

            foreach (var applicableCommand in applicableCommands)
            {
                // Each command sees only the context objects of its own types, in both CanExecute
                // and GetName.
                var objectsApplicableToCommand = context.GetObjectsOfTypes(applicableCommand.GetApplicableContextualObjectTypes());

                if (applicableCommand.CanExecute(objectsApplicableToCommand))
                    addCommandToMenuDescription(context, applicableCommand, description, objectsApplicableToCommand, scalingFactor, systemDpi);
            }

            return description;
        }
        
        private void addCommandToMenuDescription(CommandContext context, IContextualCommand command, ContextMenuDescription contextMenuDescription, object[] objectsApplicableToCommand, double scalingFactor, double systemDpi)
        {
            var embeddedSubmenuData = command.GetSubmenuData();

            // GetName receives the adjective padded by prepareAdjectiveForSentence, so command
            // text can join it without adding spaces.
            var commandName = command.GetName(objectsApplicableToCommand, prepareAdjectiveForSentence(context.Adjective));

            var menuItem = new ContextMenuDescription
            {
                Name = commandName,
                Image = command.Image,
                ScalingFactor = scalingFactor,
                SystemDpi = systemDpi
            };

            if (isCommandASubmenu(command))
            {
                var parentMenuContextMenuDescription = createOrRetrieveParentContextMenuDescription(command, contextMenuDescription);

                // Commands with embedded submenu data get no click handler of their own; their
                // generated children handle the clicks instead.
                if (!has(embeddedSubmenuData))
                {
                    menuItem.Click += menuOptionClicked;
                    menuItem.HasEvent = true;
                }

                // Commands arrive in descending precedence and each is placed first, so lower
                // precedence values end up higher: 300 followed by 69 puts 69 above 300.
                parentMenuContextMenuDescription.AddToBeginning(menuItem);
            }
            else
            {
                if (!has(embeddedSubmenuData))
                {
                    menuItem.Click += menuOptionClicked;
                    menuItem.HasEvent = true;
                }

                contextMenuDescription.AddToBeginning(menuItem);
            }

            if (has(embeddedSubmenuData))
            {
                var sortedSubcommands = embeddedSubmenuData.OrderBy(d => d.Key);

                foreach (var subcommand in sortedSubcommands)
                {
                    // Submenu entries are sorted by key and each keeps its value as Tag;
                    // submenuOptionClicked puts that value into the context.
                    menuItem.AddToEnd(new ContextMenuDescription { Name = subcommand.Key, Click = submenuOptionClicked, HasEvent = true, Tag = subcommand.Value});
                }
            }

            // Set after the children exist; the parent and every child click share this same
            // context object.
            menuItem.Tag = new CommandExecutedEvent(command, context);
        }

        private static ContextMenuDescription createOrRetrieveParentContextMenuDescription(
            IContextualCommand command, ContextMenuDescription description)
        {
            // There is one parent per SubmenuName, appended at the end with a NullEvent tag; since
            // direct commands are always prepended, parents sit below them.
            if (!description.HasItem(command.SubmenuName))
            {
                var parentMenuContextMenuDescription = new ContextMenuDescription
                {
                    Name = command.SubmenuName,
                    Tag = new NullEvent()
                };

                description.AddToEnd(parentMenuContextMenuDescription);
            }

            var parentMenuContextMenuDescription1 = description
                .GetItem(command.SubmenuName);
            return parentMenuContextMenuDescription1;
        }

        private static bool has(IDictionary<string, object> embeddedSubmenuData) => embeddedSubmenuData != null;

        private static bool isCommandASubmenu(IContextualCommand command) => command.SubmenuName != null;

        private IOrderedEnumerable<IContextualCommand> getApplicableCommandsInReverseOrderOfPrecedence(CommandContext context)
        {
            var contextualTypes = context.GetObjectTypesInContext();

            // A command applies when any one of its object types is in the context; CanExecute
            // narrows the set further later.
            return _registeredCommands
                .Where(c => c.GetApplicableContextualObjectTypes().Any(t => contextualTypes.Contains(t)))
                .OrderByDescending(c => c.Precedence);
        }

        private string prepareAdjectiveForSentence(string adjective)
        {
            // Null or empty gives a single space and "failing" gives " failing ", so "first" +
            // adjective + "test" reads correctly either way.
            if (string.IsNullOrEmpty(adjective))
                return " ";

            return " " + adjective + " ";
        }

        #endregion

        #region Event handlers

        private void submenuOptionClicked(object sender, EventArgs e)
        {
            var menuStripItem = (ToolStripMenuItem)sender;
            
            // The parent item holds the command's event, while this child's Tag is the chosen
            // submenu value.
            var executionInformation = (CommandExecutedEvent)menuStripItem.OwnerItem.Tag;
            
            // Removing any object of the same type first leaves only the chosen value of that type
            // in the context when the command runs.
            executionInformation.Context.RemoveObjectOfType(menuStripItem.Tag.GetType());
            executionInformation.Context.WithObject(menuStripItem.Tag);

            menuOptionClicked(menuStripItem.OwnerItem, null);
        }

        private void menuOptionClicked(object sender, EventArgs e)
        {
            EventRouter.Publish((RoutedEvent)((ToolStripMenuItem)sender).Tag);
        }

        #endregion

        #region Public methods

        public void ExecuteContextualCommand<CommandType>(CommandContext context) where CommandType : IContextualCommand => ExecuteContextualCommand(typeof(CommandType), context);

        public void ExecuteContextualCommand(Type commandType, CommandContext context)
        {
            addDerivedObjectsToContext(context);

            // Single throws if the type is not registered; the command is published only when
            // CanExecute passes, and otherwise nothing happens.
            var command = _registeredCommands.Single(c => c.GetType() == commandType);

            if (command.CanExecute(context.GetObjectsOfTypes(command.GetApplicableContextualObjectTypes())))
                EventRouter.Publish(new CommandExecutedEvent(command, context));
        }

        public bool CanExecuteCommand<CommandType>(CommandContext context) where CommandType : IContextualCommand
        {
            var command = _registeredCommands.Single(c => c.GetType() == typeof (CommandType));

            // Derived test names are added before the check so that commands accepting TestName
            // can pass.
            addDerivedObjectsToContext(context);

            return command.CanExecute(context.GetObjectsOfTypes(command.GetApplicableContextualObjectTypes()));
        }

        public void ExecuteDefaultCommand(CommandContext context)
        {
            addDerivedObjectsToContext(context);

            // Last in descending order means the executable command with the lowest Precedence
            // value; for example, 69 wins over 300.
            var commandToExecute = getApplicableCommandsInReverseOrderOfPrecedence(context)
                .LastOrDefault(c => c.CanExecute(context.GetObjectsOfTypes(c.GetApplicableContextualObjectTypes())));

            if (commandToExecute != null)
                ExecuteContextualCommand(commandToExecute.GetType(), context);
        }

        #endregion
        private void executeCommandOnCoreThread(CommandExecutedEvent e)
        {
            // Objects are filtered again at run time, so a value added by a submenu click is
            // included.
            var objectsApplicableToCommand = e.Context.GetObjectsOfTypes(e.Command.GetApplicableContextualObjectTypes());

            e.Command.Execute(objectsApplicableToCommand);
        }

    }
}

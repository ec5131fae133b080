/*
 * Builds context menus and runs commands drawn from command objects found by reflection in this
 * assembly. TestName entries in a CommandContext are first resolved into tests. Commands whose
 * applicable types overlap the context's types, and whose CanExecute passes, become menu items,
 * grouped into named submenus. Each item's Tag holds a ContextualCommandClickedEvent that a click
 * publishes through EventRouter. Direct execution publishes the same event.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Common;
using nCrunch.VSAddIn.UI.ContextualCommands.Commands.GenericMenuCommands;

namespace nCrunch.VSAddIn.UI.ContextualCommands
{
    public partial class ContextualCommandController : IContextualCommandController
    {
        /// <summary>
        /// Filled by DiscoverInvokableCommands; the Single lookups below expect exactly one
        /// instance per command type.
        /// </summary>
        private IContextualCommand[] contextualCommands;

        private void DiscoverInvokableCommands()
        {
            // Each type implementing IContextualCommand is created through
            // Activator.CreateInstance, so each needs a parameterless constructor or the call
            // throws.
            contextualCommands = GetType().Assembly
                .GetTypes()
                .Where(t => t.GetInterface(typeof(IContextualCommand).FullName, false) != null)
                .Select(Activator.CreateInstance)
                .Cast<IContextualCommand>()
                .ToArray();
        }

        private void ResolveContextObjects(CommandContext context)
        {
            // Matching tests from the UI data store are added alongside any TestName entries, so
            // commands that apply to test types can match.
            var delayedContextObjects = context.GetObjectsOfTypes(new[] { typeof(TestName) });
            if (delayedContextObjects.Any())
                context.AddObjects(ServiceLocator.Get<nCrunch.Client.Model.IUIDataStore>().ResolveTestsWithCloning(delayedContextObjects.Cast<TestName>().ToList()));
        }

        public void AdjustContextMenuItemsAccordingToContext(ContextMenuStrip menu, CommandContext context)
        {
            ResolveContextObjects(context);

            // Command items and submenu headers from an earlier call both carry a RoutedEvent tag,
            // so they are dropped while untagged items stay; ToArray copies the list so removal
            // doesn't disturb the loop.
            foreach (var item in menu.Items.Cast<ToolStripItem>().Where(i => i.Tag is RoutedEvent).ToArray())
                menu.Items.Remove(item);

            var appropriateCommands = GetCommandsForContext(context);
            var submenus = new Dictionary<string, ToolStripMenuItem>();

            foreach (var command in appropriateCommands)
                AddCommandToMenu(context, menu, command, submenus);

            // Commands come in descending Precedence and each top-level item is inserted at index
            // 0, so precedences 3, 2, 1 end up listed 1, 2, 3 and item 1 is bolded.
            if (menu.Items.Count > 0)
                menu.Items[0].Font = new Font(menu.Items[0].Font, FontStyle.Bold);
        }

        private void AddCommandToMenu(CommandContext context, ContextMenuStrip menu, IContextualCommand command, Dictionary<string, ToolStripMenuItem> submenus)
        {
            var commandObjects = context.GetObjectsOfTypes(command.GetApplicableContextualObjectTypes());

            if (command.CanExecute(commandObjects))
            {
                ToolStripMenuItem menuItem;

                var description = command.GetDescription(commandObjects, GetAdjectiveSuffix(context.Adjective));
                var submenuData = command.GetSubmenuData();

                // A submenu header is appended on first use and reused through the dictionary; its
                // SubmenuEvent tag lets the next rebuild remove it.
                if (command.SubmenuName != null)
                {
                    var submenu = submenus.TryGet(command.SubmenuName);

                    if (submenu == null)
                    {
                        submenu = (ToolStripMenuItem)menu.Items.Add(command.SubmenuName);
                        submenu.Tag = new SubmenuEvent();
                        submenus.Add(command.SubmenuName, submenu);
                    }

                    // Items with submenu data get no click handler; their generated children
                    // handle clicks instead.
                    if (submenuData == null)
                        menuItem = (ToolStripMenuItem)submenu.DropDownItems.Add(description, command.Image, OnMenuItemClicked);
                    else
                        menuItem = (ToolStripMenuItem)submenu.DropDownItems.Add(description, command.Image);

                    submenu.DropDownItems.Insert(0, menuItem);
                }
                else
                {
                    if (submenuData == null)
                        menuItem = (ToolStripMenuItem)menu.Items.Add(description, command.Image, OnMenuItemClicked);
                    else
                        menuItem = (ToolStripMenuItem)menu.Items.Add(description, command.Image);

                    // Add appends the item, so it is moved to the front.
                    menu.Items.Remove(menuItem);
                    menu.Items.Insert(0, menuItem);
                }

                if (submenuData != null)
                {
                    // One child per data entry, ordered by key; the key is the caption, and the
                    // value stays in the Tag for OnDynamicMenuItemClicked.
                    foreach (var submenuItemData in submenuData.OrderBy(s => s.Key))
                        menuItem.DropDownItems.Add(submenuItemData.Key, null, OnDynamicMenuItemClicked).Tag = submenuItemData.Value;
                }

                menuItem.Tag = new ContextualCommandClickedEvent(command, context);
            }                        
        }

        private IOrderedEnumerable<IContextualCommand> GetCommandsForContext(CommandContext context)
        {
            var contextTypes = context.GetObjectTypesInContext();

            // A command qualifies when any of its applicable types is in the context; CanExecute
            // is checked later, per command.
            return contextualCommands
                .Where(c => contextTypes.Intersect(c.GetApplicableContextualObjectTypes()).Any())
                .OrderByDescending(c => c.Precedence);
        }

        private string GetAdjectiveSuffix(string adjective)
        {
            // For example "selected" gives " selected"; null or empty gives "".
            return string.IsNullOrEmpty(adjective) ? "" : " " + adjective;
        }

        private void OnDynamicMenuItemClicked(object sender, EventArgs e)
        {
            var item = (ToolStripMenuItem)sender;
            // Adds the child's Tag value to the parent item's context, then replays the parent's
            // click so the command runs with that value.
            var clickedEvent = (ContextualCommandClickedEvent)item.OwnerItem.Tag;
            clickedEvent.Context.WithObject(item.Tag);
            OnMenuItemClicked(item.OwnerItem, null);
        }

        private void OnMenuItemClicked(object sender, EventArgs e)
        {
            var item = (ToolStripMenuItem)sender;
            EventRouter.Publish((RoutedEvent)item.Tag);
        }

        public void ExecuteContextualCommand<CommandType>(CommandContext context) where CommandType : IContextualCommand
        {
            ExecuteContextualCommand(typeof (CommandType), context);            
        }

        public void ExecuteContextualCommand(Type commandType, CommandContext context)
        {
            ResolveContextObjects(context);            

            // Single throws unless exactly one discovered command has this exact type; publishing
            // sends the command down the same route as a menu click.
            var command = contextualCommands.Single(c => c.GetType() == commandType);

            if (command.CanExecute(context.GetObjectsOfTypes(command.GetApplicableContextualObjectTypes())))
                EventRouter.Publish(new ContextualCommandClickedEvent(command, context));
        }

        public bool CanExecuteCommand<CommandType>(CommandContext context) where CommandType : IContextualCommand
        {
            // Here the lookup comes before resolution, but CanExecute still sees the resolved
            // objects.
            var command = contextualCommands.Single(c => c.GetType() == typeof(CommandType));
            ResolveContextObjects(context);

            return command.CanExecute(context.GetObjectsOfTypes(command.GetApplicableContextualObjectTypes()));
        }

        public void ExecuteDefaultCommand(CommandContext context)
        {
            // Over descending Precedence this picks the lowest-precedence command without a
            // data-dependent submenu; with none, nothing runs. Candidates are chosen before
            // TestName resolution.
            var command = GetCommandsForContext(context).LastOrDefault(c => !c.SubmenuIsDataDependent);

            if (command != null)
                ExecuteContextualCommand(command.GetType(), context);
        }

        private void OnCommandClicked(ContextualCommandClickedEvent clickedEvent)
        {
            // Objects are read at execution time, so values added by a dynamic submenu click are
            // included.
            var commandObjects = clickedEvent.Context.GetObjectsOfTypes(clickedEvent.Command.GetApplicableContextualObjectTypes());
            clickedEvent.Command.Execute(commandObjects);
        }

        /// <summary>
        /// Marks submenu headers for removal on rebuild; headers have no click handler, so they
        /// publish nothing.
        /// </summary>
        private sealed class SubmenuEvent : RoutedEvent
        {
            protected override string GetEventSummary()
            {
                return null;
            }
        }

        private sealed partial class ContextualCommandClickedEvent : RoutedEvent
        {
            private IContextualCommand command;
            private CommandContext context;

            protected override string GetEventSummary()
            {
                return Command.GetType().FullName;
            }
        }
    }
}

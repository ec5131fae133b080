/*
 * A Tests Window option that runs the selected tree rows in a new process. It starts disabled.
 * OnTreeRowSelected stores each selection with warning rows removed and enables or disables the
 * item to match. OptionSelected turns the stored rows into a command context and hands it to the
 * contextual command controller. Subclasses can run a different command by overriding
 * ContextualCommand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.UI.ContextualCommands;
using nCrunch.Client.UI.ContextualCommands.Commands;
using nCrunch.Client.UI.TestTree.TreeRows;
using nCrunch.Common;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
    public class RunSelectedTestsMenuOption : TestsWindowMenuOption
    {
        protected IList<TestTreeRow> _selectedNodes;

        public override void ToolWindowMenuCreated()
        {
            base.ToolWindowMenuCreated();
            // Starts disabled because no rows have been selected when the menu is built.
            _toolMenuItem.Enabled = false;
        }

        protected override string GetOptionText()
        {
            return "Run selected test(s) in new process";
        }

        protected override int GetOptionImageIndex()
        {
            return 6;
        }

        public override void OnTreeRowSelected(IEnumerable<TestTreeRow> selectedNodes)
        {
            // A selection that arrives before the menu item exists is ignored, and _selectedNodes
            // keeps its previous value.
            if (_toolMenuItem == null)
                return;

            _selectedNodes = selectedNodes?.Where(n => !(n is WarningRow)).ToList();
            // Warning rows cannot be run, so a selection made only of them disables the item: two
            // WarningRows selected leave 0 rows, and the item is disabled.
            if (_selectedNodes != null && !_selectedNodes.Any())
            {
                _toolMenuItem.Enabled = false;
                return;
            }

            _toolMenuItem.Enabled = true;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
            ServiceLocator.Get<IContextualCommandController>().ExecuteContextualCommand(ContextualCommand, TestTreeRow.GetCommandContextForNodes(_selectedNodes));
        }

        protected virtual Type ContextualCommand => typeof(RunTestsInNewProcessCommand);
    }
}

/*
 * Works as a toggle for ignoring tests. It starts disabled and is enabled only while the selection
 * contains a TestRow. Its checked state comes from a majority vote over the selected rows. A click
 * then unignores the rows when the item is checked and ignores them otherwise. Only TestRow rows
 * are passed to the command, and failures are logged instead of propagated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.UI.TestTree.TreeRows;
using nCrunch.Client.UI.ContextualCommands;
using nCrunch.Client.UI.ContextualCommands.Commands;
using nCrunch.Common;

namespace nCrunch.VSAddIn.UI.MenuOptions
{
    public class IgnoreTestMenuOption : ToolWindowMenuOption
    {
        private IList<TestTreeRow> _selectedTestRows;

        public override void ToolWindowMenuCreated()
        {
            base.ToolWindowMenuCreated();
            // The item stays disabled until a selection with a test row arrives.
            _toolMenuItem.Enabled = false;
        }

        public override void OnNodeSelected(IEnumerable<TestTreeRow> selectedNodes)
        {
            var nodes = selectedNodes.ToArray();
            // Only TestRow entries are kept as the command's target, while the checked vote below
            // still counts every selected row.
            _selectedTestRows = nodes.Where(n => n is TestRow).ToList();
            if (!_selectedTestRows.Any())
            {
                _toolMenuItem.Enabled = false;
                return;
            }

            _toolMenuItem.Enabled = true;

            // Counts run over every selected row, not just test rows. Example: 1 ignored and 3 not
            // ignored gives 1 < 3, so unchecked, and clicking will ignore.
            var checkedNodes = nodes.Count(n => n.IsIgnored);
            var uncheckedNodes = nodes.Count(n => !n.IsIgnored);

            // A tie, such as 2 ignored and 2 not ignored, leaves the item unchecked, so a click
            // ignores.
            IsChecked = checkedNodes > uncheckedNodes;
        }

        protected override string GetOptionText()
        {
            return "Ignore Test";
        }

        protected override int GetOptionImageIndex()
        {
            return 0;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
            // Exceptions from the command are logged rather than thrown back into the menu click
            // handler.
            try
            {
                var commandController = ServiceLocator.Get<IContextualCommandController>();
                var testCommandContext = TestTreeRow.GetCommandContextForNodes(_selectedTestRows);

                if (IsChecked)
                    commandController.ExecuteContextualCommand<UnignoreTestsCommand>(testCommandContext);
                else
                    commandController.ExecuteContextualCommand<IgnoreTestsCommand>(testCommandContext);
            }
            catch (Exception ex)
            {
                ServiceLocator.Get<IErrorHandler>().LogException(ex);
            }
        }
    }
}

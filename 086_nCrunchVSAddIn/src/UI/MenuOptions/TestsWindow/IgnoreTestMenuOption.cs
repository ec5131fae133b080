/*
 * Tests-window toggle that turns the selected tests off or back on. Each selection change keeps
 * the rows that support the ignore command and enables the button only when any exist. The checked
 * state is set by majority. A click runs UnignoreTestsCommand when checked and IgnoreTestsCommand
 * otherwise, and logs any exception rather than letting it escape.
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
    public class IgnoreTestMenuOption : TestsWindowMenuOption
    {
        private IList<TestTreeRow> _selectedTreeRows;

        public override void ToolWindowMenuCreated()
        {
            base.ToolWindowMenuCreated();
            // Starts disabled until a selection arrives through OnTreeRowSelected.
            _toolMenuItem.Enabled = false;
        }

        public override void OnTreeRowSelected(IEnumerable<TestTreeRow> selectedNodes)
        {
            // Materialised once because the selection is enumerated three times below.
            var rows = selectedNodes.ToArray();

            _selectedTreeRows = rows.Where(r => r.SupportsIgnoreTestsCommand).ToList();

            if (!_selectedTreeRows.Any())
            {
                _toolMenuItem.Enabled = false;
                return;
            }

            _toolMenuItem.Enabled = true;

            // Both counts cover every selected row, not only those that support the command.
            var ignoredRows = rows.Count(r => r.GetIsIgnored());
            var notIgnoredRows = rows.Count(r => !r.GetIsIgnored());

            // Ties leave the button unchecked. For example, with 2 ignored and 1 not ignored it is
            // checked and a click un-ignores; with 1 and 1 a click ignores.
            IsChecked = ignoredRows > notIgnoredRows;
        }
        protected override string GetOptionText()
        {
            return "Turn off tests";
        }

        protected override int GetOptionImageIndex()
        {
            return 0;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
            try
            {
                var commandController = ServiceLocator.Get<IContextualCommandController>();
                // The context is built only from the rows that support the ignore command.
                var context = TestTreeRow.GetCommandContextForNodes(_selectedTreeRows);

                if (IsChecked)
                    commandController.ExecuteContextualCommand<UnignoreTestsCommand>(context);
                else
                    commandController.ExecuteContextualCommand<IgnoreTestsCommand>(context);
            }
            catch (Exception ex)
            {
                ServiceLocator.Get<IErrorHandler>().LogException(ex);
            }
        }
    }
}

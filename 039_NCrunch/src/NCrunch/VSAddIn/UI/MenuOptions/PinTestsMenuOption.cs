/*
 * Works as a pin/unpin toggle. It starts disabled and is enabled while the selection includes a
 * TestRow. The checked state compares explicitly pinned rows against rows pinned only through
 * inheritance. A click runs UnpinTestsCommand when checked and PinTestsCommand otherwise, and
 * exceptions are logged.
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
    public class PinTestsMenuOption : ToolWindowMenuOption
    {
        private IList<TestTreeRow> _selectedNodes;

        public override void ToolWindowMenuCreated()
        {
            base.ToolWindowMenuCreated();
            _toolMenuItem.Enabled = false;
        }

        public override void OnNodeSelected(IEnumerable<TestTreeRow> selectedNodes)
        {
            // Unlike the ignore option, every selected row is kept and later passed to the
            // command, including non-test rows.
            _selectedNodes = selectedNodes.ToList(); 
            if (!_selectedNodes.Any(n => n is TestRow))
            {
                _toolMenuItem.Enabled = false;
                return;
            }

            _toolMenuItem.Enabled = true;

            var checkedNodes = _selectedNodes.Count(n => n.IsPinned);
            var uncheckedNodes = _selectedNodes.Count(n => n.IsPinnedOnlyDueToInheritance);

            // For example, 3 rows with IsPinned and 1 with IsPinnedOnlyDueToInheritance give 3 >
            // 1, so the item is checked and a click unpins. With 0 and 0, it stays unchecked and a
            // click pins.
            IsChecked = checkedNodes > uncheckedNodes;
        }

        protected override string GetOptionText()
        {
            return "Pin Tests";
        }

        protected override int GetOptionImageIndex()
        {
            return 10;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
            // Exceptions from the command are logged rather than thrown back into the click
            // handler.
            try
            {
                var commandController = ServiceLocator.Get<IContextualCommandController>();
                var testCommandContext = TestTreeRow.GetCommandContextForNodes(_selectedNodes);

                if (IsChecked)
                    commandController.ExecuteContextualCommand<UnpinTestsCommand>(testCommandContext);
                else
                    commandController.ExecuteContextualCommand<PinTestsCommand>(testCommandContext);
            }
            catch (Exception ex)
            {
                ServiceLocator.Get<IErrorHandler>().LogException(ex);
            }
        }
    }
}

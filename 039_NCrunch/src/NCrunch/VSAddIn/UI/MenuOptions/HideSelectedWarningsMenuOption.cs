/*
 * Keeps the warning rows from the latest tree selection and enables the item only when there is at
 * least one. Clicking it runs HideWarningsCommand on those rows through the contextual command
 * controller.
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
    public class HideSelectedWarningsMenuOption : ToolWindowMenuOption
    {
        private IList<WarningRow> _selectedWarnings;

        protected override string GetOptionText()
        {
            return "Hide Selected Warnings";
        }

        protected override int GetOptionImageIndex()
        {
            return 11;
        }

        public override void OnNodeSelected(IEnumerable<TestTreeRow> selectedNodes)
        {
            // Non-warning rows are dropped. The list is kept because OptionSelected runs later
            // than the selection and needs it.
            _selectedWarnings = selectedNodes.OfType<WarningRow>().ToList();

            if (!_selectedWarnings.Any())
            {
                _toolMenuItem.Enabled = false;
                return;
            }

            _toolMenuItem.Enabled = true;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
            var commandController = ServiceLocator.Get<IContextualCommandController>();
            // The Cast converts the warnings back into the TestTreeRow list that
            // GetCommandContextForNodes accepts.
            commandController.ExecuteContextualCommand<HideWarningsCommand>(TestTreeRow.GetCommandContextForNodes(_selectedWarnings.Cast<TestTreeRow>().ToList()));
        }
    }
}

/*
 * Adds a tests-window button that hides the warning rows in the current selection. On each
 * selection change it keeps only the WarningRow items and enables the button only when at least
 * one is present. Clicking the button runs HideWarningsCommand through the contextual command
 * controller on those rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.UI.ContextualCommands;
using nCrunch.Client.UI.TestTree.TreeRows;
using nCrunch.Common;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
    public class HideSelectedWarningsMenuOption : TestsWindowMenuOption
    {
        private IList<WarningRow> _selectedWarnings;

        protected override string GetOptionText()
        {
            return "Hide selected warnings";
        }

        protected override int GetOptionImageIndex()
        {
            return 11;
        }

        public override void OnTreeRowSelected(IEnumerable<TestTreeRow> selectedNodes)
        {
            // Non-warning rows in the selection are ignored. For example, selecting two tests and
            // one warning leaves a list of one.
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
            // The warning list is converted back to TestTreeRow items because
            // GetCommandContextForNodes takes that list type.
            commandController.ExecuteContextualCommand<Client.UI.ContextualCommands.Commands.HideWarningsCommand>(TestTreeRow.GetCommandContextForNodes(_selectedWarnings.Cast<TestTreeRow>().ToList()));
        }
    }
}

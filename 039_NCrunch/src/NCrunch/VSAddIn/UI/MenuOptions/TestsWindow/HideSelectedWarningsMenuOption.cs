/*
 * Adds a tests window button that hides the selected warnings. Each selection change keeps only
 * the WarningRow entries and enables the button only if at least one is present. Pressing it runs
 * HideWarningsCommand through the contextual command controller, using a context built from those
 * rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.UI.ContextualCommands;
using nCrunch.Client.UI.ContextualCommands.Commands;
using nCrunch.Client.UI.TestTree.TreeRows;
using nCrunch.Common;
using nCrunch.VSAddIn.UI.TestTree;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
    public class HideSelectedWarningsMenuOption : TestsWindowMenuOption
    {
        /// <summary>
        /// Replaced on every selection change; other row types are dropped by the OfType filter.
        /// </summary>
        private IList<WarningRow> _selectedNodes;

        protected override string GetOptionText()
        {
            return "Hide selected warning(s)";
        }

        protected override int GetOptionImageIndex()
        {
            return 11;
        }

        public override void OnTreeRowSelected(IEnumerable<TestTreeRow> selectedNodes)
        {
            // Example: selecting two tests and one warning stores just the one warning row, and
            // the button is enabled.
            _selectedNodes = selectedNodes.OfType<WarningRow>().ToList();

            if (!_selectedNodes.Any())
            {
                _toolMenuItem.Enabled = false;
                return;
            }
            _toolMenuItem.Enabled = true;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
            // Cast is needed because an IList<WarningRow> cannot be passed where TestTreeRow rows
            // are expected; only warning rows reach the command.
            ServiceLocator.Get<IContextualCommandController>().ExecuteContextualCommand<HideWarningsCommand>(TestTreeRow.GetCommandContextForNodes(_selectedNodes.Cast<TestTreeRow>().ToList()));
        }
    }
}

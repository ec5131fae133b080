/*
 * Adds a tests window toggle that ignores or unignores the selected tests. The button starts
 * disabled. Each selection change saves the non-warning rows, enables the button if any exist, and
 * sets the checked state from whether ignored rows outnumber the rest. Pressing it runs
 * UnignoreTestsCommand when checked and IgnoreTestsCommand otherwise, against a context built from
 * the saved rows. Any failure is logged.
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
    public class IgnoreTestMenuOption : TestsWindowMenuOption
    {
        /// <summary>
        /// Refreshed on every selection change; warning rows are removed because the ignore
        /// commands get only these rows.
        /// </summary>
        private IList<TestTreeRow> _selectedNodesExcludingWarningNodes;

        public override void ToolWindowMenuCreated()
        {
            base.ToolWindowMenuCreated();
            // Disabled until a selection containing at least one non-warning row arrives.
            _toolMenuItem.Enabled = false;
        }

        public override void OnTreeRowSelected(IEnumerable<TestTreeRow> selectedNodes)
        {
            // Materialised once so the filter and the two counts below all see the same selection.
            var allSelectedNodes = selectedNodes.ToArray();
            _selectedNodesExcludingWarningNodes = allSelectedNodes.Where(n => !(n is WarningRow)).ToList();

            // A selection of only warning rows, or an empty one, disables the button and leaves
            // IsChecked as it was.
            if (!_selectedNodesExcludingWarningNodes.Any())
            {
                _toolMenuItem.Enabled = false;
                return;
            }
            _toolMenuItem.Enabled = true;

            // The counts use allSelectedNodes, so any warning rows selected are counted here even
            // though the command never receives them.
            var ignoredTestsCount = allSelectedNodes.Count(x => x.IsIgnored);
            var nonIgnoredTestsCount = allSelectedNodes.Count(x => !x.IsIgnored);

            // Example: two ignored and one not gives true, so pressing unignores; a 1-to-1 tie
            // gives false, so pressing ignores.
            IsChecked = ignoredTestsCount > nonIgnoredTestsCount;
        }

        protected override string GetOptionText()
        {
            return "Ignore test(s)";
        }

        protected override int GetOptionImageIndex()
        {
            return 0;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
            try
            {
                var contextualCommandController = ServiceLocator.Get<IContextualCommandController>();
                var commandContext = TestTreeRow.GetCommandContextForNodes(_selectedNodesExcludingWarningNodes);

                // IsChecked stands for "mostly ignored", so the button undoes the majority state.
                if (IsChecked)
                    contextualCommandController.ExecuteContextualCommand<UnignoreTestsCommand>(commandContext);
                else
                    contextualCommandController.ExecuteContextualCommand<IgnoreTestsCommand>(commandContext);
            }
            catch (Exception ex)
            {
                // Exceptions from the lookup or the command are logged and not rethrown, so the
                // click handler never throws.
                ServiceLocator.Get<IErrorHandler>().LogException(ex);
            }
        }
    }
}

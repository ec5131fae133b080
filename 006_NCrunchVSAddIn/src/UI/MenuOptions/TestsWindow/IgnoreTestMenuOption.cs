/*
 * Offers a toggle that ignores or un-ignores the tests selected in the tests tree. Each selection
 * change stores the selected rows minus warning rows, enables the item only when some remain, and
 * sets the check mark from whether most selected rows are ignored. A click sends the stored rows
 * to the contextual command controller as an unignore command when checked and an ignore command
 * otherwise.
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
        /// <summary>
        /// Replaced on every call to OnTreeRowSelected, so OptionSelected acts on the latest
        /// selection.
        /// </summary>
        private IList<TestTreeRow> _selectedNodesExcludingWarningNodes;

        public override void ToolWindowMenuCreated()
        {
            base.ToolWindowMenuCreated();
            // Stays disabled until a selection with at least one non-warning row arrives.
            _toolMenuItem.Enabled = false;
        }

        public override void OnTreeRowSelected(IEnumerable<TestTreeRow> selectedNodes)
        {
            var all = selectedNodes.ToArray();
            _selectedNodesExcludingWarningNodes = all.Where(n => !(n is WarningRow)).ToList();

            if (!_selectedNodesExcludingWarningNodes.Any())
            {
                _toolMenuItem.Enabled = false;
                return;
            }
            else
            {
                _toolMenuItem.Enabled = true;
            }

            // Counted over all selected rows, warning rows included. With 3 rows of which 2 are
            // ignored, 2 > 1 sets IsChecked and a click un-ignores; a 1 to 1 tie leaves it false,
            // so a click ignores.
            var ignoredCount = all.Count(x => x.IsIgnored);
            var nonIgnoredCount = all.Count(x => !x.IsIgnored);

            IsChecked = ignoredCount > nonIgnoredCount;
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
                var commandController = ServiceLocator.Get<IContextualCommandController>();
                var commandContext = TestTreeRow.GetCommandContextForNodes(_selectedNodesExcludingWarningNodes);

                if (IsChecked)
                    commandController.ExecuteContextualCommand<UnignoreTestsCommand>(commandContext);
                else
                    commandController.ExecuteContextualCommand<IgnoreTestsCommand>(commandContext);
            }
            catch (Exception ex)
            {
                ServiceLocator.Get<IErrorHandler>().LogException(ex);
            }
        }
    }
}

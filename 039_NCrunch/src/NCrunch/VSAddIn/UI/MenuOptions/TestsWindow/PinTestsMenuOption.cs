/*
 * Adds a tests window toggle that pins or unpins the selected tests. The button starts disabled.
 * Each selection change saves every selected row, enables the button only if some row has a
 * FullTestName, and sets the checked state from whether pinned rows outnumber unpinned ones.
 * Pressing it runs UnpinTestsCommand when checked and PinTestsCommand otherwise. Failures are
 * logged.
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
    public class PinTestsMenuOption : TestsWindowMenuOption
    {
        /// <summary>
        /// Holds all selected rows, including those without a FullTestName; the command context is
        /// built from the whole list.
        /// </summary>
        private IList<TestTreeRow> _selectedNodes;

        public override void ToolWindowMenuCreated()
        {
            base.ToolWindowMenuCreated();
            // Disabled until a selection with at least one named test arrives.
            _toolMenuItem.Enabled = false;
        }

        public override void OnTreeRowSelected(IEnumerable<TestTreeRow> selectedNodes)
        {
            _selectedNodes = selectedNodes.ToList();

            // Rows with a null FullTestName do not count as tests; if every row lacks one, the
            // button is disabled and IsChecked keeps its previous value.
            if (!_selectedNodes.Any(t => t.FullTestName != null))
            {
                _toolMenuItem.Enabled = false;
                return;
            }
            _toolMenuItem.Enabled = true;

            var pinnedTestsCount = _selectedNodes.Count(x => x.IsPinned);
            var nonPinnedTestsCount = _selectedNodes.Count(x => !x.IsPinned);

            // Example: three pinned and one unpinned gives true, so pressing unpins; two and two
            // gives false, so pressing pins.
            IsChecked = pinnedTestsCount > nonPinnedTestsCount;
        }

        protected override string GetOptionText()
        {
            return "Pin test(s)";
        }

        protected override int GetOptionImageIndex()
        {
            return 10;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
            try
            {
                var contextualCommandController = ServiceLocator.Get<IContextualCommandController>();
                var commandContext = TestTreeRow.GetCommandContextForNodes(_selectedNodes);
                // IsChecked stands for "mostly pinned", so the button reverses the majority state.
                if (IsChecked)
                    contextualCommandController.ExecuteContextualCommand<UnpinTestsCommand>(commandContext);
                else
                    contextualCommandController.ExecuteContextualCommand<PinTestsCommand>(commandContext);
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, keeping them out of the click handler.
                ServiceLocator.Get<IErrorHandler>().LogException(ex);
            }
        }
    }
}

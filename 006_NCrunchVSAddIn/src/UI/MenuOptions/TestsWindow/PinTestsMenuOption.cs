/*
 * Offers a toggle that pins or unpins the tests selected in the tests tree. Each selection change
 * stores every selected row, enables the item only if at least one row has a full test name, and
 * sets the check mark from whether most selected rows are pinned. A click runs UnpinTestsCommand
 * when checked and PinTestsCommand otherwise on the stored rows.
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
    public class PinTestsMenuOption : TestsWindowMenuOption
    {
        private IList<TestTreeRow> _selectedNodes;

        public override void ToolWindowMenuCreated()
        {
            base.ToolWindowMenuCreated();
            _toolMenuItem.Enabled = false;
        }

        public override void OnTreeRowSelected(IEnumerable<TestTreeRow> selectedNodes)
        {
            _selectedNodes = selectedNodes.ToList();

            // Rows with a null FullTestName cannot enable the item by themselves. Once it is
            // enabled, they still stay in the list passed to the command.
            if (!_selectedNodes.Any(t => t.FullTestName != null)) // Display for tests only
            {
                _toolMenuItem.Enabled = false;
                return;
            }
            else
            {
                _toolMenuItem.Enabled = true;
            }

            // Example: 2 pinned of 5 selected gives 2 > 3, which is false, so the item is
            // unchecked and a click pins.
            var pinnedCount = _selectedNodes.Count(x => x.IsPinned);
            var nonPinnedCount = _selectedNodes.Count(x => !x.IsPinned);

            IsChecked = pinnedCount > nonPinnedCount;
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
                var commandController = ServiceLocator.Get<IContextualCommandController>();
                var commandContext = TestTreeRow.GetCommandContextForNodes(_selectedNodes);

                if (IsChecked)
                    commandController.ExecuteContextualCommand<UnpinTestsCommand>(commandContext);
                else
                    commandController.ExecuteContextualCommand<PinTestsCommand>(commandContext);
            }
            catch (Exception ex)
            {
                ServiceLocator.Get<IErrorHandler>().LogException(ex);
            }
        }
    }
}

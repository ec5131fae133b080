/*
 * Tests-window toggle that pins or unpins the selected tree rows. It is enabled when at least one
 * selected row supports pinning, and it shows as checked when most of the selection is already
 * pinned. Clicking runs UnpinTestsCommand when checked and PinTestsCommand otherwise, passing
 * every selected row. Exceptions are logged rather than rethrown.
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
            // Keeps the whole selection, so rows without pin support are also passed into the
            // command context later.
            _selectedNodes = selectedNodes.ToList();

            if (!_selectedNodes.Any(n => n.SupportsPinCommand))
            {
                _toolMenuItem.Enabled = false;
                return;
            }

            _toolMenuItem.Enabled = true;

            // For example, 3 pinned and 1 unpinned gives IsChecked true, so a click unpins. With 2
            // and 2 the tie leaves it unchecked and a click pins.
            var unpinnedNodes = _selectedNodes.Count(n => !n.GetIsPinned());
            var pinnedNodes = _selectedNodes.Count(n => n.GetIsPinned());

            IsChecked = pinnedNodes > unpinnedNodes;
        }

        protected override string GetOptionText()
        {
            return "Pin tests";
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
                var context = TestTreeRow.GetCommandContextForNodes(_selectedNodes);

                if (IsChecked)
                    commandController.ExecuteContextualCommand<UnpinTestsCommand>(context);
                else
                    commandController.ExecuteContextualCommand<PinTestsCommand>(context);
            }
            catch (Exception ex)
            {
                ServiceLocator.Get<IErrorHandler>().LogException(ex);
            }
        }
    }
}

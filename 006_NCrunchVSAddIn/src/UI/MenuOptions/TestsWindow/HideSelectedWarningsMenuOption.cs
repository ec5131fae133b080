/*
 * Hides the warnings selected in the tests tree. Each selection change keeps only the WarningRow
 * rows and enables the button when at least one is present. Selecting the option builds a command
 * context from those rows and runs HideWarningsCommand through the contextual command controller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.UI.ContextualCommands.Commands;
using nCrunch.Client.UI.TestTree;
using nCrunch.Client.UI.TestTree.TreeRows;
using nCrunch.Core.Settings;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
    /// <summary>
    /// Category:Workflow
    /// Description:Used to hide the currently selected warning(s) in treeview.
    /// Targets:Tests Window
    /// </summary>
    public class HideSelectedWarningsMenuOption : TestsWindowMenuOption
    {
        /// <summary>
        /// Replaced on every selection change; OptionSelected uses whatever OnTreeRowSelected last
        /// stored here.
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

        #region overrides

        public override void OnTreeRowSelected(IEnumerable<TestTreeRow> selectedNodes)
        {
            // Rows that are not warnings are ignored, so a selection of two tests and one warning
            // enables the button and acts on that one warning.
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
            // The context is built only from the warning rows kept at selection time, not from the
            // whole selection.
            var commandContext = TestTreeRow.GetCommandContextForNodes(_selectedNodes.Cast<TestTreeRow>().ToList());

            var contextualCommandController = Common.ServiceLocator.Get<Client.UI.ContextualCommands.IContextualCommandController>();

            contextualCommandController.ExecuteContextualCommand<HideWarningsCommand>(commandContext);

        }

        #endregion
    }
}

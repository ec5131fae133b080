/*
 * Runs the tests selected in the tests tree through a contextual command, which is
 * RunTestsInNewProcessCommand by default. Each selection change stores the selected rows minus
 * warning rows and decides whether the item is enabled. A click builds a command context from
 * those rows and executes the command type given by ContextualCommand.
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
    public class RunSelectedTestsMenuOption : TestsWindowMenuOption
    {
        protected IList<TestTreeRow> _selectedNodes;

        public override void ToolWindowMenuCreated()
        {
            base.ToolWindowMenuCreated();
            _toolMenuItem.Enabled = false;
        }

        protected override string GetOptionText()
        {
            return "Run selected test(s) in new process";
        }

        protected override int GetOptionImageIndex()
        {
            return 6;
        }

        public override void OnTreeRowSelected(IEnumerable<TestTreeRow> selectedNodes)
        {
            // Selections that arrive before the menu item exists are dropped, and the stored rows
            // stay unchanged.
            if (_toolMenuItem == null)
                return;

            _selectedNodes = selectedNodes != null ? selectedNodes.Where(n => !(n is WarningRow)).ToList() : null;

            // A null selection stores null and leaves the item enabled. Only a non-null selection
            // with no non-warning rows disables it.
            if (_selectedNodes != null && !_selectedNodes.Any())
            {
                _toolMenuItem.Enabled = false;
                return;
            }

            _toolMenuItem.Enabled = true;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
            ServiceLocator.Get<IContextualCommandController>().ExecuteContextualCommand(ContextualCommand, TestTreeRow.GetCommandContextForNodes(_selectedNodes));
        }

        /// <summary>
        /// Subclasses override this to run another command type with the same selection handling.
        /// </summary>
        protected virtual Type ContextualCommand
        {
            get { return typeof(RunTestsInNewProcessCommand); }
        }
    }
}

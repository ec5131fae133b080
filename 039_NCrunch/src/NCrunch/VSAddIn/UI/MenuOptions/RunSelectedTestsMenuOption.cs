/*
 * Enables the item while the tree selection contains test rows. On click, it runs the command type
 * from ContextualCommand on those rows; the default is RunTestsInNewProcessCommand. Subclasses
 * override ContextualCommand to reuse the same selection tracking and enabling for a different
 * command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.UI.ContextualCommands;
using nCrunch.Client.UI.ContextualCommands.Commands;
using nCrunch.Client.UI.TestTree.TreeRows;
using nCrunch.Common;
using nCrunch.Common.Logging;

namespace nCrunch.VSAddIn.UI.MenuOptions
{
    public class RunSelectedTestsMenuOption : ToolWindowMenuOption
    {
        protected IList<TestTreeRow> _selectedNodes;

        public override void ToolWindowMenuCreated()
        {
            base.ToolWindowMenuCreated();
            _toolMenuItem.Enabled = false;
        }

        protected override string GetOptionText()
        {
            return "Run Selected Tests";
        }

        protected override int GetOptionImageIndex()
        {
            return 6;
        }

        public override void OnNodeSelected(IEnumerable<TestTreeRow> selectedNodes)
        {
            ServiceLocator.Get<ILogger>().LogLine(LogVerbosity.Debug, $"Null {selectedNodes == null}, Null {_toolMenuItem == null}");

            // A selection may arrive before the menu item exists, and in that case it is ignored.
            if (_toolMenuItem == null)
                return;

            // Non-test rows are dropped. A null selection leaves _selectedNodes null, which skips
            // the empty check below and enables the item.
            _selectedNodes = selectedNodes?.Where(n => n is TestRow).ToList();

            if (_selectedNodes != null && !_selectedNodes.Any())
            {
                _toolMenuItem.Enabled = false;
                return;
            }

            _toolMenuItem.Enabled = true;
        }

        protected override void OptionSelected(object sender, EventArgs e)
        {
            var commandController = ServiceLocator.Get<IContextualCommandController>();
            commandController.ExecuteContextualCommand(ContextualCommand, TestTreeRow.GetCommandContextForNodes(_selectedNodes));
        }

        /// <summary>
        /// This is virtual so derived menu options can run a different contextual command on the
        /// same selected test rows.
        /// </summary>
        protected virtual Type ContextualCommand => typeof (RunTestsInNewProcessCommand);
    }
}

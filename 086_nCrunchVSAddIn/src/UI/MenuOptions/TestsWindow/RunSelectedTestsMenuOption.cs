/*
 * Runs the tests selected in the tests tree. The tree reports each selection through
 * OnTreeRowSelected, which keeps the selected rows except any UnknownTestRow and enables the
 * option only while some remain. Selecting the option passes those rows, as a command context, to
 * the contextual command controller. The command type comes from the virtual ContextualCommand
 * property, which is RunTestsInNewProcessCommand here, so a subclass can reuse the selection
 * handling with a different command.
 */
using nCrunch.Client.UI.ContextualCommands;
using nCrunch.Client.UI.ContextualCommands.Commands;
using nCrunch.Client.UI.TestTree.TreeRows;
using nCrunch.VSAddIn.UI.TestTree;
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.UI.Actions;
using nCrunch.Client.UI.ContextualCommands.Commands.RuntimeOverriddenContextualCommands;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core;
using nCrunch.VSAddIn.UI.General;
using nCrunch.Client.UI;
using nCrunch.Core.Static;
using nCrunch.Client.Projects;

namespace nCrunch.VSAddIn.UI.MenuOptions.TestsWindow
{
	public class RunSelectedTestsMenuOption : TestsWindowMenuOption
	{
		protected IList<TestTreeRow> _selectedNodes;

		public override void ToolWindowMenuCreated()
		{
			base.ToolWindowMenuCreated();
			// Stays disabled until a selection with at least one known row arrives.
			_toolMenuItem.Enabled = false;
		}

        protected override String GetOptionText()
        {
            return "Run selected tests";
        }

        protected override int GetOptionImageIndex()
        {
            return 6;
        }

        public override void OnTreeRowSelected(IEnumerable<TestTreeRow> selectedNodes)
		{
			// Selections that arrive before the menu item exists are ignored.
			if (_toolMenuItem == null)
				return;

            _selectedNodes = selectedNodes?.Where(r => !(r is UnknownTestRow)).ToList();

            // A null selection leaves _selectedNodes null and the option enabled; only a non-null
            // list with no known rows disables it.
            if (_selectedNodes != null && !_selectedNodes.Any())
			{
				_toolMenuItem.Enabled = false;
				return;
			}

			_toolMenuItem.Enabled = true;
		}

		protected override void OptionSelected(Object sender, EventArgs e)
		{
			var contextualCommandController = ServiceLocator.Get<IContextualCommandController>();
            contextualCommandController.ExecuteContextualCommand(ContextualCommand, TestTreeRow.GetCommandContextForNodes(_selectedNodes));
        }

		protected virtual Type ContextualCommand => typeof(RunTestsInNewProcessCommand);
    }
}

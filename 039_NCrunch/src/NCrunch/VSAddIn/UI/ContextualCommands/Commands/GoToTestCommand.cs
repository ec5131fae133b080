/*
 * A context-menu command that takes one selected test name and opens the test's entry file at its
 * entry line in Visual Studio. The open call is queued as a UI action rather than run directly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using nCrunch.Client;
using nCrunch.Client.Model;
using nCrunch.Common;
using nCrunch.VSAddIn.Properties;

namespace nCrunch.VSAddIn.UI.ContextualCommands.Commands
{
	public class GoToTestCommand : IContextualCommand
	{
		public IDictionary<string, object> GetSubmenuData() => null;

		public Type[] GetApplicableContextualObjectTypes() => new[] { typeof(TestName) };

		public string GetDescription(object[] contextualObjects, string adjective) => "Navigate to " + adjective;

		public string SubmenuName => null;

		public void Execute(object[] contextualObjects)
		{
			// Single() throws unless exactly one object is passed, and CanExecute enforces this by
			// requiring a length of one.
			var test = ServiceLocator.Get<IUIDataStore>().GetTest((TestName)contextualObjects.Single());
			if (test == null || test.EntryLocation == null)
				return;

			var filePath = test.EntryLocation.UICodeMember.FilePath;
			var lineNumber = test.EntryLocation.LineNumber;

			// The stored line number is passed plus one, so a stored 9 opens at 10.
			QueuedActionHandler.QueueUIAction(() => ServiceLocator.Get<IVisualStudioInstance>().OpenFile(filePath, lineNumber+1, 0, 0, 0), false);
		}

		public bool CanExecute(object[] contextualObjects) => contextualObjects.Length == 1;

		public int Precedence => 40;

		public Image Image => Resources.MenuIconFindTest;
	}
}

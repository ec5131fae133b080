/*
 * Adds a command that unpins tests from the Tests Window. On the engine, the selected namespaces,
 * component names and test names are gathered, and SimplifiedTests are converted to their
 * TestNames. The data store flattens them into model tests, which ModelTestPinner unpins.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using nCrunch.Common;

namespace nCrunch.Client.UI.ContextualCommands.Commands
{
	public class UnpinTestsCommand : IContextualCommand
	{
		public IDictionary<string, object> GetSubmenuData()
		{
			return null;
		}

		public Type[] GetApplicableContextualObjectTypes() => new[] {typeof(SimplifiedTest), typeof(TestName), typeof(ComponentUniqueName), typeof(UINamespace)};

		/// <summary>
		/// The plural depends on the count of all selected objects, not only tests.
		/// </summary>
		public string GetName(object[] contextualObjects, string adjective) => "Unpin" + adjective + "test".PluraliseWhere(contextualObjects.Length != 1) + " from Tests Window";

		public string SubmenuName => null;

		public void Execute(object[] contextualObjects)
		{
			EngineActionRequester.QueueCodeWithinEngine(() =>
			{
				var namespaces = contextualObjects
					.Where(o => o is UINamespace || o is ComponentUniqueName || o is TestName)
					.ToList();
				// SimplifiedTest is mapped to its TestName so that the resolver receives
				// identifiers only.
				namespaces.AddRange(contextualObjects.OfType<SimplifiedTest>().Select(t => t.TestName).ToArray());
				new ModelTestPinner().UnpinTests(ServiceLocator.Get<IModelDataStore>().ResolveFlattenedTestsFromObjects(namespaces, true, true));
			});
		}

		public bool CanExecute(object[] contextualObjects)
		{
			// Tests must be pinned to enable the command, while any component or namespace enables
			// it outright.
			return contextualObjects.OfType<SimplifiedTest>().Any(o => o.IsPinned) ||
				contextualObjects.OfType<ComponentUniqueName>().Any() ||
				contextualObjects.OfType<UINamespace>().Any();
		}

		public int Precedence => 250;

		public Image Image => ContextualCommandResources.Unpin;
	}
}

/*
 * A context-menu command that hides selected warnings by adding each warning's Id string to a
 * hidden-warnings list. Warnings with no component are stored in the client configuration.
 * Warnings with a component are stored in that component's snapshot config. After every selection
 * is processed, a test-data-updated event is published.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using nCrunch.Client;
using nCrunch.Client.Model;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Common;
using nCrunch.Core.ApplicationLayer;
using nCrunch.VSAddIn.Properties;

namespace nCrunch.VSAddIn.UI.ContextualCommands.Commands
{
	public class HideWarningsCommand : IContextualCommand
	{
		public IDictionary<string, object> GetSubmenuData() => null;

		public Type[] GetApplicableContextualObjectTypes() => new[] { typeof(UIWarning) };

		public string GetDescription(object[] contextualObjects, string adjective)
			=> "Hide " + adjective + "warning".PluraliseWhere(contextualObjects.Length != 1);

		public string SubmenuName => null;

		public void Execute(object[] contextualObjects)
		{
			// The foreach casts each object to UIWarning, so an object of any other type throws
			// InvalidCastException.
			foreach (UIWarning warning in contextualObjects)
			{
				// Warnings that are already hidden are skipped, which leaves the stored lists
				// untouched.
				if (warning.IsHidden)
					continue;

				if (warning.Component == null)
					addHiddenWarningAgentLevel(warning);
				else
					addHiddenWarningComponentLevel(warning);
			}

			// The event is published once, after the loop, even when every warning was skipped.
			EventRouter.Publish(new TestDataUpdatedEvent());
		}

		private void addHiddenWarningAgentLevel(UIWarning warning)
		{
			var clientConfig = ServiceLocator.Get<IClientConfig>();
			clientConfig.HiddenWarnings = toHiddenWarningStrings(warning, clientConfig.HiddenWarnings);
		}

		private void addHiddenWarningComponentLevel(UIWarning warning)
		{
			warning.Component.SnapshotComponent.Config.HiddenWarnings =
				toHiddenWarningStrings(warning, warning.Component.SnapshotComponent.Config.HiddenWarnings);
		}

		private string[] toHiddenWarningStrings(UIWarning warning, string[] currentHiddenWarnings)
		{
			// Building a set first means that hiding an Id that is already listed still leaves a
			// single entry for it.
			var entries = currentHiddenWarnings.ToHashSet(null);
			entries.Add(warning.Warning.Id.ToString());
			return entries.ToArray();
		}

		public bool CanExecute(object[] contextualObjects) => contextualObjects.AnyMatch();

		public int Precedence => 60;

		public Image Image => Resources.MenuIconHideWarning;
	}
}

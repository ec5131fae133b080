/*
 * Adds a command that opens the exception popup for a coverage marker. On the engine, the tests
 * behind the marker's exceptions are resolved and reduced to those that have run and recorded
 * exceptions. They are keyed by TestName and published in an ExceptionPopupRequestedEvent along
 * with the marker, point, handle and line.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using nCrunch.Client.EngineHosting;
using nCrunch.Client.Model;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Client.UI.CoveragePopupWindow;
using nCrunch.Common;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI.ContextualCommands.Commands
{
	public class ShowExceptionCommand : IContextualCommand
	{
		public Type[] GetApplicableContextualObjectTypes()
		{
			return new[] { typeof(CoverageMarker), typeof(Point), typeof(IntPtr), typeof(SelectedDocumentLine) };
		}

		public IDictionary<string, object> GetSubmenuData()
		{
			return null;
		}

		public string GetName(object[] contextualObjects, string adjective)
		{
			return "Show exception details";
		}

		public string SubmenuName => null;

		public void Execute(object[] contextualObjects)
		{
			EngineActionRequester.QueueCodeWithinEngine(() =>
			{
				var marker = contextualObjects.OfType<CoverageMarker>().Single();
				var documentLine = contextualObjects.OfType<SelectedDocumentLine>().Single();
				// Exceptions from the same test give repeated names here, but the dictionary below
				// ends up with one entry per test.
				var coveringTestIds = marker.CoveringExceptions.Select(e => e.TestName).ToArray();
				var coveringTests = ServiceLocator.Get<IModelDataStore>().ResolveTests(coveringTestIds);

				var testsByTestId = new Dictionary<TestName, ExceptionPopupTest>(coveringTests.Length);

				foreach (var test in coveringTests)
					if (test.HasRun && test.ExecutionOutput.Exceptions.Length > 0)
						testsByTestId[test.TestName] = new ExceptionPopupTest(new SimplifiedTest(test), test.ExecutionOutput.Exceptions);

				EventRouter.Publish(new ExceptionPopupRequestedEvent(testsByTestId, marker, contextualObjects.OfType<Point>().Single(), contextualObjects.OfType<IntPtr>().Single(), documentLine));
			});
		}

		public bool CanExecute(object[] contextualObjects)
		{
			if (contextualObjects.OfType<CoverageMarker>().Count() != 1)
				return false;

			if (contextualObjects.OfType<Point>().Count() != 1)
				return false;

			if (contextualObjects.OfType<IntPtr>().Count() != 1)
				return false;

			// This Single cannot throw, because the check above has already confirmed exactly one
			// marker.
			var marker = contextualObjects.OfType<CoverageMarker>().Single();
			// A null or empty exception list hides the command.
			return marker.CoveringExceptions != null && marker.CoveringExceptions.Any();
		}

		public int Precedence => 4;

		public Image Image => ContextualCommandResources.ShowException;
	}
}

/*
 * Adds a command that opens the list of tests covering the current line. It publishes a
 * TestListPopupRequestedEvent carrying the marker, point, handle and document line.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI.ContextualCommands.Commands
{
	public class ShowTestsCommand : IContextualCommand
	{
		public IDictionary<string, object> GetSubmenuData()
		{
			return null;
		}

		public Type[] GetApplicableContextualObjectTypes()
		{
			return new[] { typeof(CoverageMarker), typeof(Point), typeof(IntPtr), typeof(SelectedDocumentLine) };
		}

		public string GetName(object[] contextualObjects, string adjective)
		{
			// The adjective is joined without added spaces, so it must carry its own spacing, e.g.
			// " covering ".
			return "Show tests" + adjective + "this line";
		}

		public string SubmenuName => null;

		public void Execute(object[] contextualObjects)
		{
			// Single() throws unless exactly one object of each type is present.
			EventRouter.Publish(new TestListPopupRequestedEvent(
				contextualObjects.OfType<CoverageMarker>().Single(),
				contextualObjects.OfType<Point>().Single(),
				contextualObjects.OfType<IntPtr>().Single(),
				contextualObjects.OfType<SelectedDocumentLine>().Single()
			));
		}

		public bool CanExecute(object[] contextualObjects)
		{
			if (contextualObjects.OfType<CoverageMarker>().Count() != 1)
				return false;

			if (contextualObjects.OfType<Point>().Count() != 1)
				return false;

			if (contextualObjects.OfType<IntPtr>().Count() != 1)
				return false;
			return true;
		}

		public int Precedence => 5;

		public Image Image => ContextualCommandResources.TestList;
	}
}

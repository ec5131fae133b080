/*
 * Adds a command that asks for the coverage-marker context menu of the current line. It forwards
 * the single marker, point, handle and document line in a ShowCurrentLineMenuRequestedEvent.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI.ContextualCommands.Commands
{
	public class ShowCurrentLineMenuCommand : IContextualCommand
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
			return "Show context menu for current line";
		}

		public string SubmenuName => null;

		public void Execute(object[] contextualObjects)
		{
			// Each Single() throws unless exactly one object of that type is present.
			EventRouter.Publish(new ShowCurrentLineMenuRequestedEvent(
				contextualObjects.OfType<CoverageMarker>().Single(),
				contextualObjects.OfType<Point>().Single(),
				contextualObjects.OfType<IntPtr>().Single(),
				contextualObjects.OfType<SelectedDocumentLine>().Single()
				));
		}

		public bool CanExecute(object[] contextualObjects)
		{
			// Each of these types must occur exactly once, or the command is unavailable.
			if (contextualObjects.OfType<CoverageMarker>().Count() != 1)
				return false;

			if (contextualObjects.OfType<Point>().Count() != 1)
				return false;

			if (contextualObjects.OfType<IntPtr>().Count() != 1)
				return false;
			return true;
		}

		public int Precedence => 10;

		public Image Image => null;
	}
}

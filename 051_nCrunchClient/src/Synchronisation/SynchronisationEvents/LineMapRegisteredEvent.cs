/*
 * Two events. The first reports that a line map id was registered for a document and is keyed by
 * the document's path, with the id as its summary. The second is a routed event with no payload
 * that signals a solution change and returns no summary.
 */
using System;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Compiler;

namespace nCrunch.Client.Synchronisation.SynchronisationEvents
{

	public class LineMapRegisteredEvent : SharedEvent
	{
		public LineMapRegisteredEvent(FilePath documentFilePath, Guid lineMapId)
		{
			LineMapId = lineMapId;
			DocumentFilePath = documentFilePath;
		}

		public Guid LineMapId { get; private set; }
		public FilePath DocumentFilePath { get; private set; }

		public override object Key
		{
			get { return DocumentFilePath; }
		}

		protected override string GetEventSummary()
		{
			return LineMapId.ToString();
		}
	}

	public class SolutionChangedEvent : RoutedEvent
	{
		protected override string GetEventSummary()
		{
			return null;
		}
	}
}

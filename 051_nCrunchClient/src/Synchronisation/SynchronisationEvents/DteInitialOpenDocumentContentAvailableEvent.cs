/*
 * Shared event carrying a map from file path to text content for documents; it returns no summary
 * text, so the whole payload is the dictionary.
 */
using System.Collections.Generic;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;

namespace nCrunch.Client.Synchronisation.SynchronisationEvents
{
	public class DteInitialOpenDocumentContentAvailableEvent : SharedEvent
	{
		public DteInitialOpenDocumentContentAvailableEvent(Dictionary<FilePath, string> initialOpenDocumentContent)
		{
			InitialOpenDocumentContent = initialOpenDocumentContent;
		}

		public Dictionary<FilePath, string> InitialOpenDocumentContent { get; private set; }

		protected override string GetEventSummary()
		{
			return null;
		}
	}
}

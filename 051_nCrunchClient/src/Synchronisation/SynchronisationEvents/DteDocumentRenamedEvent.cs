/*
 * Routed event carrying the path a document had before a rename; that old path is the event's key,
 * and the summary tolerates a null path.
 */
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;

namespace nCrunch.Client.Synchronisation.SynchronisationEvents
{
	public class DteDocumentRenamedEvent : RoutedEvent
	{
		private readonly FilePath _previousDocumentFilePath;

		public DteDocumentRenamedEvent(FilePath previousDocumentFilePath)
		{
			_previousDocumentFilePath = previousDocumentFilePath;
		}

		public override object Key
		{
			get { return _previousDocumentFilePath; }
		}

		protected override string GetEventSummary()
		{
			return _previousDocumentFilePath.ToStringWithNullTolerance();
		}
	}
}

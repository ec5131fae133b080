/*
 * Names, by id, a processing queue filter to drop from the synchroniser's active filters.
 */
using nCrunch.Common;
using nCrunch.Common.EventPiping;

namespace nCrunch.VSAddIn.UI.ProcessingQueue
{
	public class ProcessingQueueUIFilterRemovedEvent : RoutedEvent
	{
		public string Id { get; private set; }

		protected override string GetEventSummary()
		{
			return Id;
		}
	}
}

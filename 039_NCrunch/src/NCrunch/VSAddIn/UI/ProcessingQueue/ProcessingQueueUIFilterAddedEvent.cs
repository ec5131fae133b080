/*
 * Carries a named task predicate that the processing queue synchroniser adds to its active
 * filters.
 */
using System;
using nCrunch.Client.Processing;
using nCrunch.Common;
using nCrunch.Common.EventPiping;

namespace nCrunch.VSAddIn.UI.ProcessingQueue
{
	public class ProcessingQueueUIFilterAddedEvent : RoutedEvent
	{
		public string Id { get; private set; }
		public Func<LocalProcessingTask, bool> Filter { get; private set; }

		protected override string GetEventSummary()
		{
			return Id;
		}
	}
}

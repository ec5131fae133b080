/*
 * Carries the processing queue grid's full list of task rows and its expanded-row collection
 * together as one routed event; both values are set once in the constructor and are read-only to
 * receivers.
 */
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.VSAddIn.UI.TreeGridControl;
using nCrunch.Client.UI.ProcessingQueue;

namespace nCrunch.VSAddIn.UI.ProcessingQueue
{
  public class ProcessingQueueGridUpdatedEvent : RoutedEvent
  {
    private IList<QueueTaskRow> allTreeRows;
    private ExpandedRowCollection expandedRows;

    /// <summary>
    /// Keeps the given list and collection references without copying them, so later changes made
    /// through those references stay visible through this event.
    /// </summary>
    public ProcessingQueueGridUpdatedEvent(IList<QueueTaskRow> allTreeRows, ExpandedRowCollection expandedRows)
    {
      AllTreeRows = allTreeRows;
      ExpandedRows = expandedRows;
    }

    public IList<QueueTaskRow> AllTreeRows
    {
      get { return allTreeRows; }

      private set { allTreeRows = value; }
    }

    public ExpandedRowCollection ExpandedRows
    {
      get { return expandedRows; }

      private set { expandedRows = value; }
    }

    protected override string GetEventSummary()
    {
      return null;
    }
  }
}

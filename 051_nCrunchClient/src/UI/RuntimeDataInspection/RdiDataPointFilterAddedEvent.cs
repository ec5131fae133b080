/*
 * Routed event announcing that a data point filter was added to one RDI request, keyed by that
 * request's id.
 */
using System;
using nCrunch.Common.EventPiping;
using nCrunch.Core.RuntimeDataInspection;

namespace nCrunch.Client.UI.RuntimeDataInspection
{
  public class RdiDataPointFilterAddedEvent : RoutedEvent
  {
    public RdiDataPointFilterAddedEvent(Guid requestId, RdiDataPointFilter filter)
    {
      RequestId = requestId;
      Filter = filter;
    }
    
    public Guid RequestId { get; }
    public RdiDataPointFilter Filter { get; }
    public override object Key => RequestId;

    /// <summary>
    /// The event summary is the filter's own string form.
    /// </summary>
    protected override string GetEventSummary()
    {
      return Filter.ToString();
    }
  }
}

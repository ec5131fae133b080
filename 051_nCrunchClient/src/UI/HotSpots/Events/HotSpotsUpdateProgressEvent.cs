/*
 * Event carrying one integer progress value; like the other hot-spots events, it gives no summary.
 */
namespace nCrunch.Client.UI.HotSpots.Events;

using System;
using nCrunch.Common.EventPiping;

public class HotSpotsUpdateProgressEvent : SharedEvent
{
    public int Progress { get; }

    public HotSpotsUpdateProgressEvent(int progress)
    {
        Progress = progress;
    }

    protected override string GetEventSummary() {
        return null;
    }
}

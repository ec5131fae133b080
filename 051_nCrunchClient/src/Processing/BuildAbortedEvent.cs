/*
 * Build event carrying the component and grid node for an aborted build; its summary is the
 * component and node joined by a colon.
 */
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Compiler;
using nCrunch.Core;
using nCrunch.Core.Grid;
using nCrunch.Core.Settings;

#nullable enable

namespace nCrunch.Client.Processing;

public class BuildAbortedEvent : BuildEvent
{
    public BuildAbortedEvent(SnapshotComponent component, GridNodeId gridNode) : base(component, gridNode)
    {
    }

    protected override string GetEventSummary()
    {
        return this.Component + ":" + this.GridNode;
    }
}

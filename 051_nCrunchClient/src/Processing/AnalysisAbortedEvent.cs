/*
 * Event carrying a snapshot component and grid node for an aborted analysis; its summary text is
 * the component and node joined by a colon.
 */
using nCrunch.Common;
using nCrunch.Core;
using nCrunch.Core.Grid;
using nCrunch.Core.RuntimeDataInspection;
using nCrunch.Core.Settings;
using nCrunch.TestExecution;

namespace nCrunch.Client.Processing
{
	public class AnalysisAbortedEvent : AnalysisEvent
	{
		public AnalysisAbortedEvent(SnapshotComponent component, GridNodeId gridNode) : base(component, gridNode)
		{
		}

        protected override string GetEventSummary()
        {
            return this.Component + ":" + this.GridNode;
        }
	}
}

/*
 * Event marking the start of a component's analysis on a grid node. It records the snapshot
 * version the analysis was started against, and its summary is just the component's DteName.
 */
using nCrunch.Common;
using nCrunch.Core;
using nCrunch.Core.Grid;
using nCrunch.Core.RuntimeDataInspection;
using nCrunch.Core.Settings;
using nCrunch.TestExecution;

namespace nCrunch.Client.Processing
{
	public class AnalysisStartedEvent : AnalysisEvent
	{
		public AnalysisStartedEvent(SnapshotComponent component, int snapshotVersion, GridNodeId gridNode) : base(component, gridNode)
		{
            this.SnapshotVersion = snapshotVersion;
		}

        public int SnapshotVersion { get; private set; }

        protected override string GetEventSummary()
        {
            return this.Component.DteName;
        }
	}
}

/*
 * Subtype of AnalysisStartedEvent that forwards all arguments and adds nothing, letting receivers
 * distinguish it by type.
 */
using nCrunch.Common;
using nCrunch.Core;
using nCrunch.Core.Grid;
using nCrunch.Core.RuntimeDataInspection;
using nCrunch.Core.Settings;
using nCrunch.TestExecution;

namespace nCrunch.Client.Processing
{
	public class PrimaryAnalysisStartedEvent : AnalysisStartedEvent
	{
        public PrimaryAnalysisStartedEvent(SnapshotComponent component, int snapshotVersion, GridNodeId gridNode)
            : base(component, snapshotVersion, gridNode)
		{
		}
	}
}

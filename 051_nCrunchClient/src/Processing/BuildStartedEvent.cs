/*
 * Event marking the start of a component's build on a grid node. It records the snapshot version
 * the build was started against, and its summary is the component's ToString.
 */
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Compiler;
using nCrunch.Core;
using nCrunch.Core.Grid;
using nCrunch.Core.Settings;

#nullable enable

namespace nCrunch.Client.Processing
{
    public class BuildStartedEvent : BuildEvent
    {
        public BuildStartedEvent(SnapshotComponent component, int snapshotVersion, GridNodeId gridNode) : base(component, gridNode)
        {
            this.SnapshotVersion = snapshotVersion;
        }

        protected override string GetEventSummary()
        {
            return Component.ToString();
        }

        public int SnapshotVersion { get; private set; }
    }
}

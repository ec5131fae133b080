/*
 * Subtype of BuildStartedEvent that forwards its arguments to the base, letting receivers tell it
 * apart by type.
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
    public class PrimaryBuildStartedEvent : BuildStartedEvent
    {
        public PrimaryBuildStartedEvent(SnapshotComponent component, int snapshotVersion, GridNodeId gridNode)
            : base(component, snapshotVersion, gridNode)
        {
            this.Component = component;
        }
    }
}

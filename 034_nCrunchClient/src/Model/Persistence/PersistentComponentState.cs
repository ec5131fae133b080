/*
 * Captures a component's status, build time, primary build node and unique name, so ApplyTo can
 * later force them back onto a ModelComponentState.
 */
using System;
using nCrunch.Common;
using nCrunch.Core.Grid;

namespace nCrunch.Client.Model.Persistence
{
    [Serializable]
    public class PersistentComponentState
    {
        private ModelComponentStatus _status;
        private TimeSpan _buildTime;
        private GridNodeId _primaryBuildNodeId;
        private ComponentUniqueName _componentUniqueName;

        public PersistentComponentState(ModelComponent component)
        {
            // Statuses for a build in progress are stored as their settled counterparts.
            // Rebuilding after a failure or a success becomes the matching out-of-date status, and
            // building for the first time becomes NotBuilt. Any other status is kept as is.
            if (component.State.Status == ModelComponentStatus.LastBuildFailedAndRebuilding)
                _status = ModelComponentStatus.LastBuildFailedAndOutOfDate;
            else if (component.State.Status == ModelComponentStatus.LastBuildSuccessfulAndRebuilding)
                _status = ModelComponentStatus.LastBuildSuccessfulAndOutOfDate;
            else if (component.State.Status == ModelComponentStatus.BuildingForFirstTime)
                _status = ModelComponentStatus.NotBuilt;
            else
                _status = component.State.Status;

            _buildTime = component.State.BuildTime;
            _primaryBuildNodeId = component.State.PrimaryBuildNodeId;
            _componentUniqueName = component.SnapshotComponent.UniqueName;
        }

        public ComponentUniqueName ComponentUniqueName => _componentUniqueName;

        public void ApplyTo(ModelComponentState componentState)
        {
            componentState.ForceState(_status, _buildTime, _primaryBuildNodeId);
        }
    }
}

/*
 * Event carrying the build engine newly chosen in Rider; RiderBuildEngine subscribes to it to swap
 * its engine. It supplies no event summary.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Core.BuildManagement
{
    public class RiderBuildEngineChanged : RiderSharedEvent
    {
        private readonly RiderAbstractedBuildEngine _buildEngine;

        public RiderBuildEngineChanged(RiderAbstractedBuildEngine buildEngine)
        {
            _buildEngine = buildEngine;
        }

        public RiderAbstractedBuildEngine BuildEngine => _buildEngine;

        protected override string GetEventSummary()
        {
            return null;
        }
    }
}

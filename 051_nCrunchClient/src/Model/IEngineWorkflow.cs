/*
 * Feeds updated snapshot components to the engine, with flags for dependency queueing, sliding
 * delay and coverage report data.
 */
using System.Collections.Generic;
using nCrunch.Core;

namespace nCrunch.Client.Model
{
    public interface IEngineWorkflow
    {
        void ProcessComponentUpdate(IList<SnapshotComponent> components, bool alwaysQueueDependencies, bool allowSlidingDelay, bool extractCoverageReportData);
    }
}

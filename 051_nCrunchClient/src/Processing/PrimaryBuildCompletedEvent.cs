/*
 * Build-completed event for the primary build that also carries the output of the previous build,
 * which may be null.
 */
using System.Collections.Generic;
using System.Text;
using nCrunch.Common;
using nCrunch.Common.PerformanceTracking;
using nCrunch.Compiler;
using nCrunch.Core;
using nCrunch.Core.Grid;
using nCrunch.Core.Settings;

#nullable enable

namespace nCrunch.Client.Processing
{
    public class PrimaryBuildCompletedEvent : BuildCompletedEvent
    {
        public PrimaryBuildCompletedEvent(SnapshotComponent component, BuildOutput? buildOutput, BuildOutput? previousBuildOutput, IList<ComponentUniqueName> componentIdsInBuildEnvironment, bool wasSuccessful, GridNodeId gridNode, PerfTracker perfTracker, StringBuilder buildLogs) 
            : base(component, buildOutput!, componentIdsInBuildEnvironment, wasSuccessful, gridNode, perfTracker, buildLogs)
        {
            this.PreviousBuildOutput = previousBuildOutput;
        }

        public BuildOutput? PreviousBuildOutput { get; private set; }
    }
}

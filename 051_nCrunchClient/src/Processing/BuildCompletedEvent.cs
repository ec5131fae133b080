/*
 * Event reporting the outcome of building a component on a grid node. The constructor takes the
 * build output, the unique names of components in the build environment, the success flag, a
 * performance tracker and the collected build log text. Each property declared here has a private
 * setter, so readers of the event can see these values but cannot replace them.
 */
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Text;
using nCrunch.Common;
using nCrunch.Common.PerformanceTracking;
using nCrunch.Common.Serialization;
using nCrunch.Compiler;
using nCrunch.Core;
using nCrunch.Core.Grid;
using nCrunch.Core.Settings;

#nullable enable

namespace nCrunch.Client.Processing
{
    public class BuildCompletedEvent : BuildEvent
    {
        private readonly bool _wasSuccessful;

        public BuildCompletedEvent(SnapshotComponent component, BuildOutput buildOutput, IList<ComponentUniqueName> componentIdsInBuildEnvironment, bool wasSuccessful, GridNodeId gridNode, PerfTracker perfTracker, StringBuilder buildLogs) : base(component, gridNode)
        {
            _wasSuccessful = wasSuccessful;
            this.BuildOutput = buildOutput;
            this.ComponentIdsInBuildEnvironment = componentIdsInBuildEnvironment;
            this.PerfTracker = perfTracker;
            this.BuildLogs = buildLogs;
        }

        /// <summary>
        /// The log text is held as the StringBuilder that was passed in, not as a string.
        /// </summary>
        public StringBuilder? BuildLogs { get; private set; }

        public BuildOutput BuildOutput { get; private set; }

        public InstrumentationOutput? InstrumentationOutput { get; private set; }

        public PerfTracker? PerfTracker { get; private set; }

        public IList<ComponentUniqueName> ComponentIdsInBuildEnvironment { get; private set; }

        public bool WasSuccessful
        {
            get { return _wasSuccessful; }
        }
        
        protected override string GetEventSummary()
        {
            // Unlike AnalysisCompletedEvent, this formats the component with its ToString rather
            // than its DteName.
            return string.Format( "{0}:Successful={1}", this.Component, this.WasSuccessful );
        }
    }
}

/*
 * Event reporting the end of a component's analysis on a grid node. It holds the analysis output,
 * the unique names of the components in the analysis environment and a success flag, all set once
 * in the constructor.
 */
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Core;
using nCrunch.Core.Grid;
using nCrunch.Core.RuntimeDataInspection;
using nCrunch.Core.Settings;
using nCrunch.TestExecution;

namespace nCrunch.Client.Processing
{
    public class AnalysisCompletedEvent : AnalysisEvent
    {
        private readonly bool _analysisSuccessful;

        public AnalysisCompletedEvent(SnapshotComponent component, AnalysisOutput analysisOutput, IList<ComponentUniqueName> componentIdsInAnalysisEnvironment, bool analysisSuccessful, GridNodeId gridNode) : base(component, gridNode)
		{
            _analysisSuccessful = analysisSuccessful;
            this.ComponentIdsInAnalysisEnvironment = componentIdsInAnalysisEnvironment;
            this.AnalysisOutput = analysisOutput;
		}

        public AnalysisOutput AnalysisOutput { get; private set; }

        public IList<ComponentUniqueName> ComponentIdsInAnalysisEnvironment { get; private set; }

        public bool AnalysisSuccessful
        {
            get { return _analysisSuccessful; }
        }

	    protected override string GetEventSummary()
	    {
	        // Uses the component's DteName rather than its ToString, giving text such as
	        // "MyProj:Successful=False".
	        return string.Format( "{0}:Successful={1}", Component.DteName, AnalysisSuccessful );
	    }
    }
}

/*
 * Subtype of AnalysisCompletedEvent that passes every argument to its base unchanged and adds no
 * members, so handlers can tell it apart by type alone.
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
    public class PrimaryAnalysisCompletedEvent : AnalysisCompletedEvent
    {
        public PrimaryAnalysisCompletedEvent(SnapshotComponent component, AnalysisOutput analysisOutput, IList<ComponentUniqueName> componentIdsInAnalysisEnvironment, bool analysisSuccessful, GridNodeId gridNode) 
            : base(component, analysisOutput, componentIdsInAnalysisEnvironment, analysisSuccessful, gridNode)
        {
        }
    }
}

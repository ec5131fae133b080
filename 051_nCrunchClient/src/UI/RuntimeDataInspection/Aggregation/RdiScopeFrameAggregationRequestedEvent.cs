using System;
using System.Drawing;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core.RuntimeDataInspection;

namespace nCrunch.Client.UI.RuntimeDataInspection.Aggregation
{
    /// <summary>
    /// Request to aggregate scope frames for a set of tests at one selected document line. It
    /// carries the frame index, the data point filters, the screen point of the request, a progress
    /// activity id and a scope hint. ForUserInterface defaults to true. Key returns the selected
    /// line's document file path, so every request for the same document shares a key, and
    /// GetEventSummary returns null.
    /// </summary>
    public class RdiScopeFrameAggregationRequestedEvent : SharedEvent
    {
        public RdiScopeFrameAggregationRequestedEvent(TestName[] testsToAggregate, SelectedDocumentLine selectedLine, uint aggregationScopeFrameIndex, RdiDataPointFilter[] filteredValues, Point uiRequestPoint, Guid progressActivityId, RdiScopeDurableId requestedScopeHint, bool forUserInterface = true)
        {
            TestsToAggregate = testsToAggregate;
            ForUserInterface = forUserInterface;
            SelectedLine = selectedLine;
            AggregationScopeFrameIndex = aggregationScopeFrameIndex;
            FilteredValues = filteredValues;
            UiRequestPoint = uiRequestPoint;
            ProgressActivityId = progressActivityId;
            RequestedScopeHint = requestedScopeHint;
        }
        
        public bool ForUserInterface { get; }
        public TestName[] TestsToAggregate { get; }
        public SelectedDocumentLine SelectedLine { get; }
        public uint AggregationScopeFrameIndex { get; }
        public RdiDataPointFilter[] FilteredValues { get; }
        public Point UiRequestPoint { get; }
        public Guid ProgressActivityId { get; }
        public RdiScopeDurableId RequestedScopeHint { get; }

        public override object Key => SelectedLine.DocumentFilePath;

        protected override string GetEventSummary()
        {
            return null;
        }
    }
}

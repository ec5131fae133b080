/*
 * Carries one request to aggregate runtime data for a chosen scope frame. It holds the tests to
 * aggregate, the selected document line, the frame index, the value filters, the UI point the
 * request came from and a progress activity id. All values are set once in the constructor and
 * exposed read-only.
 */
using System;
using System.Drawing;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Core.RuntimeDataInspection;

namespace nCrunch.Client.UI.RuntimeDataInspection
{
    public class RdiScopeFrameAggregationRequestedEvent : SharedEvent
    {
        private readonly TestName[] testsToAggregate;
        private readonly SelectedDocumentLine selectedLine;
        private readonly uint aggregationScopeFrameIndex;
        private readonly RdiDataPointFilter[] filteredValues;
        private readonly Point uiRequestPoint;
        private readonly Guid progressActivityId;

        public RdiScopeFrameAggregationRequestedEvent(TestName[] testsToAggregate, SelectedDocumentLine selectedLine, uint aggregationScopeFrameIndex, RdiDataPointFilter[] filteredValues, Point uiRequestPoint, Guid progressActivityId)
        {
            this.testsToAggregate = testsToAggregate;
            this.selectedLine = selectedLine;
            this.aggregationScopeFrameIndex = aggregationScopeFrameIndex;
            this.filteredValues = filteredValues;
            this.uiRequestPoint = uiRequestPoint;
            this.progressActivityId = progressActivityId;
        }

        public TestName[] TestsToAggregate => testsToAggregate;

        public SelectedDocumentLine SelectedLine => selectedLine;

        public uint AggregationScopeFrameIndex => aggregationScopeFrameIndex;

        public RdiDataPointFilter[] FilteredValues => filteredValues;

        public Point UiRequestPoint => uiRequestPoint;

        public Guid ProgressActivityId => progressActivityId;

        /// <summary>
        /// Requests for lines in the same document file share one Key value.
        /// </summary>
        public override object Key => SelectedLine.DocumentFilePath;

        protected override string GetEventSummary()
        {
            // The event supplies no summary text.
            return null;
        }
    }
}

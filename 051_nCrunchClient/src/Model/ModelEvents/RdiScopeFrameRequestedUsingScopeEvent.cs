/*
 * Shared event requesting a runtime data inspection frame for a scope in a document. It carries an
 * aggregation flag, the UI point where the request was made, and a progress activity id. Key
 * returns the document path instead of the base value, and the summary is null.
 */
using System;
using System.Drawing;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Compiler.RuntimeDataInspection;

namespace nCrunch.Client.Model.ModelEvents
{
    public class RdiScopeFrameRequestedUsingScopeEvent : SharedEvent
    {
        public RdiScopeFrameRequestedUsingScopeEvent(bool isAggregation, FilePath documentFilePath, RdiScopeDurableId scope, Point uiRequestPoint, Guid progressActivityId)
        {
            IsAggregation = isAggregation;
            DocumentFilePath = documentFilePath;
            ScopeId = scope;
            UiRequestPoint = uiRequestPoint;
            ProgressActivityId = progressActivityId;
        }

        public bool IsAggregation { get; }
        public RdiScopeDurableId ScopeId { get; }
        public Point UiRequestPoint { get; }
        public Guid ProgressActivityId { get; }
        public FilePath DocumentFilePath { get; }

        public override object Key => DocumentFilePath;

        protected override string GetEventSummary()
        {
            return null;
        }
    }
}

using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Compiler.RuntimeDataInspection;

namespace nCrunch.Client.Model.ModelEvents
{
    /// <summary>
    /// Shared event asking for tool-tip info for a scope at a line index of a document. Key and the
    /// summary both come from the document path, so the path must be non-null when the summary is
    /// built.
    /// </summary>
    public class RdiScopeToolTipInfoRequestedEvent : SharedEvent
    {
        public RdiScopeToolTipInfoRequestedEvent(FilePath documentFilePath, int lineIndex, RdiScopeDurableId scopeId)
        {
            DocumentFilePath = documentFilePath;
            LineIndex = lineIndex;
            ScopeId = scopeId;
        }

        public RdiScopeDurableId ScopeId { get; }
        public FilePath DocumentFilePath { get; }
        public int LineIndex { get; }

        public override object Key
        {
            get { return DocumentFilePath; }
        }

        protected override string GetEventSummary()
        {
            return DocumentFilePath.ToString();
        }
    }
}

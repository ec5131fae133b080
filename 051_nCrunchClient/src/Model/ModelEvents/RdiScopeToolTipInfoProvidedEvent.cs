using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Compiler.RuntimeDataInspection;

namespace nCrunch.Client.Model.ModelEvents
{
    /// <summary>
    /// Shared event delivering tool-tip info for a runtime data inspection scope at a line index of
    /// a document. Key returns the document path instead of the base value, and the summary is the
    /// path's text, so the path must be non-null when the summary is built.
    /// </summary>
    public class RdiScopeToolTipInfoProvidedEvent : SharedEvent
    {
        public RdiScopeToolTipInfoProvidedEvent(FilePath documentFilePath, int lineIndex, RdiScopeDurableId scopeId, RdiScopeToolTipInfo toolTipInfo)
        {
            ToolTipInfo = toolTipInfo;
            DocumentFilePath = documentFilePath;
            LineIndex = lineIndex;
            ScopeId = scopeId;
        }

        public RdiScopeToolTipInfo ToolTipInfo { get; }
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

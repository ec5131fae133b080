/*
 * Routed event recording that the user chose a frame number for a scope in a given document.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Compiler.RuntimeDataInspection;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
    public class RdiFrameSelectedByUserEvent : RoutedEvent
    {
        public RdiFrameSelectedByUserEvent(FilePath documentFilePath, RdiScopeDurableId scopeId,int frameNumber)
        {
            DocumentFilePath = documentFilePath;
            FrameNumber = frameNumber;
            ScopeId = scopeId;
        }

        public RdiScopeDurableId ScopeId { get; }

        public FilePath DocumentFilePath { get; }

        public int FrameNumber { get; }

        /// <summary>
        /// The summary is only the frame number, such as "3", formatted with the current culture.
        /// </summary>
        protected override string GetEventSummary()
        {
            return FrameNumber.ToString();
        }
    }
}

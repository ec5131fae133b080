/*
 * Reports that the user picked a frame, naming the document, the scope id and the frame number;
 * all three are read-only after construction.
 */
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.EventPiping;
using nCrunch.Compiler.RuntimeDataInspection;

namespace nCrunch.VSAddIn.Shared.WpfUI.Rdi
{
    public class RdiFrameSelectedByUserEvent : RoutedEvent
    {
        public RdiFrameSelectedByUserEvent(FilePath documentFilePath, RdiScopeDurableId scopeId, int frameNumber)
        {
            DocumentFilePath = documentFilePath;
            FrameNumber = frameNumber;
            ScopeId = scopeId;
        }

        public RdiScopeDurableId ScopeId { get; }
        public FilePath DocumentFilePath { get; }
        public int FrameNumber { get; }
        
        /// <summary>
        /// The summary is just the frame number as text, so frame 3 gives "3".
        /// </summary>
        protected override string GetEventSummary() => FrameNumber.ToString();
    }
}

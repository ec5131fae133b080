/*
 * Mutable data for a frame selection popup: document path, scope id, current frame and highest
 * frame number. The fields are public and writable, unlike the get-only properties of the event
 * types that carry popup info.
 */
using nCrunch.Common.IO;
using nCrunch.Compiler.RuntimeDataInspection;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
    public class RdiFrameSelectionPopupInfo
    {
        public FilePath OverlayDocumentFilePath;
        public RdiScopeDurableId ScopeId;
        public int CurrentFrameNumber;
        public int MaxFrameNumber;

        /// <summary>
        /// Nothing checks CurrentFrameNumber against MaxFrameNumber; both are stored as given.
        /// </summary>
        public RdiFrameSelectionPopupInfo(FilePath overlayDocumentFilePath, RdiScopeDurableId scopeId, int currentFrameNumber, int maxFrameNumber)
        {
            OverlayDocumentFilePath = overlayDocumentFilePath;
            ScopeId = scopeId;
            CurrentFrameNumber = currentFrameNumber;
            MaxFrameNumber = maxFrameNumber;
        }
    }
}

/*
 * Holds what a frame selection popup needs: the overlay document path, the scope id, the current
 * frame number and the highest frame number.
 */
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Compiler.RuntimeDataInspection;

namespace nCrunch.VSAddIn.Shared.WpfUI.Rdi
{
    public class RdiFrameSelectionPopupInfo
    {
        /// <summary>
        /// These are public writable fields, so any holder of the object can change them after
        /// construction.
        /// </summary>
        public FilePath OverlayDocumentFilePath;
        public RdiScopeDurableId ScopeId;
        public int CurrentFrameNumber;
        /// <summary>
        /// Nothing ties CurrentFrameNumber to MaxFrameNumber; the constructor accepts any pair of
        /// values.
        /// </summary>
        public int MaxFrameNumber;

        public RdiFrameSelectionPopupInfo(FilePath overlayDocumentFilePath, RdiScopeDurableId scopeId, int currentFrameNumber, int maxFrameNumber)
        {
            OverlayDocumentFilePath = overlayDocumentFilePath;
            ScopeId = scopeId;
            CurrentFrameNumber = currentFrameNumber;
            MaxFrameNumber = maxFrameNumber;
        }
    }
}

/*
 * Tracks editor document lines: sets the initial content and builds line maps from updated editor
 * content.
 */
using nCrunch.Core.ChangeTracking;

namespace nCrunch.Client
{
    public interface IDocumentTrackingManager
    {
        DocumentLineMap CreateDocumentLineMap(UpdatedEditorContent updatedContentInLines);
        int SetInitialContent(string[] contentInLines);
    }
}

/*
 * An open editor document: its file path, its window buffer content, and a way to refresh its
 * markers.
 */
using nCrunch.Common.IO;

namespace nCrunch.Client
{
    public interface IEditorDocument
    {
        FilePath DocumentFilePath { get; }
        UpdatedEditorContent GetWindowBufferContent();
        void UpdateMarkers();
    }
}

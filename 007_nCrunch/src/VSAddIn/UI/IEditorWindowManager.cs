/*
 * Tracks open editor documents by FilePath, follows renames, exposes the active window, and
 * returns the initial content of open documents keyed by path.
 */
namespace nCrunch.VSAddIn.UI
{
    using System.Collections.Generic;
    using nCrunch.Common.IO;

    public interface IEditorWindowManager
    {
        bool CheckIfDocumentIsOpen(FilePath documentFileName);
        void RenameOpenDocument(FilePath originalDocumentFileName, FilePath newDocumentFileName);
        Dictionary<FilePath, string> GetInitialOpenDocumentContentAndStartWatchingForChanges();

        IEditorWindow ActiveWindow { get; }
    }
}

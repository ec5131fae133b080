/*
 * Tracks open editor documents: it checks whether a file is open, renames an open document, and
 * exposes the active editor window and the current document position.
 */
using System.Collections.Generic;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using nCrunch.Client.Navigation;
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Core.Threading;
using nCrunch.VSAddIn.UI.EnvironmentSpecific;

namespace nCrunch.VSAddIn.UI
{
    public interface IEditorWindowManager
    {
        bool CheckIfDocumentIsOpen(FilePath documentFileName);
        void RenameOpenDocument(FilePath originalDocumentFileName, FilePath newDocumentFileName);
        IEditorWindow ActiveWindow { get; }
        DocumentPosition GetCurrentDocumentPosition();
        /// <summary>
        /// Returns the open documents' content keyed by file path and, from this call on, watches
        /// those documents for changes.
        /// </summary>
        Dictionary<FilePath, string> GetInitialOpenDocumentContentAndStartWatchingForChanges();
    }
}

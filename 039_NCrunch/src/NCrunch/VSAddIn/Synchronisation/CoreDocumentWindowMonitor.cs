/*
 * Keeps the set of files currently open in editor windows, updated from open and close events.
 * Component synchronisers ask it whether to skip reloading a file.
 */
using System.Collections.Generic;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Common;
using nCrunch.Common.IO;

namespace nCrunch.VSAddIn.Synchronisation
{
    public class CoreDocumentWindowMonitor
    {
        private HashSet<FilePath> _openDocumentFiles = new HashSet<FilePath>();

        public CoreDocumentWindowMonitor()
        {
            EventRouter.SubscribeTo<DteEditorWindowOpenedEvent>(HandleOpenedEditorWindow);
            EventRouter.SubscribeTo<DteEditorWindowClosedEvent>(HandleClosedEditorWindow);
        }

        private void HandleOpenedEditorWindow(DteEditorWindowOpenedEvent e)
        {
            _openDocumentFiles.Add(e.DocumentFilePath);
        }

        private void HandleClosedEditorWindow(DteEditorWindowClosedEvent e)
        {
            // Because this is a set, opening the same file twice and closing it once leaves it
            // reported as closed. Removing a path that was never added does nothing.
            _openDocumentFiles.Remove(e.DocumentFilePath);
        }

        public bool IsDocumentOpen(FilePath documentFilePath)
        {
            return _openDocumentFiles.Contains(documentFilePath);
        }
    }
}

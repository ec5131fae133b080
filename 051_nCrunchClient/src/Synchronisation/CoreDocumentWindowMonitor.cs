/*
 * Tracks documents with open editor windows, adding a path on each opened event and removing it on
 * each closed event. Because the paths are kept in a set, opening a path twice and then closing it
 * once makes IsDocumentOpen return false.
 */
using System.Collections.Generic;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;

namespace nCrunch.Client.Synchronisation
{
	public class CoreDocumentWindowMonitor
    {
		private HashSet<FilePath> _openDocuments = new HashSet<FilePath>();

		public CoreDocumentWindowMonitor()
        {
			EventRouter.SubscribeTo<DteEditorWindowOpenedEvent>(editorWindowOpened);
			EventRouter.SubscribeTo<DteEditorWindowClosedEvent>(editorWindowClosed);
		}

		private void editorWindowOpened(DteEditorWindowOpenedEvent e)
		{
			_openDocuments.Add(e.DocumentFilePath);
		}

		private void editorWindowClosed(DteEditorWindowClosedEvent e)
		{
			_openDocuments.Remove(e.DocumentFilePath);
		}

		public bool IsDocumentOpen(FilePath documentFilePath)
		{
			return _openDocuments.Contains(documentFilePath);
		}
    }
}

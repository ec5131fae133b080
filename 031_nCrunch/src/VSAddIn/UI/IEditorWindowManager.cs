/*
 * Tracks open documents by file path: open checks, renames, and a one-time snapshot of open
 * contents that also starts change watching.
 */
using System;
using System.Collections.Generic;
using nCrunch.Client;
using nCrunch.Common.IO;

namespace nCrunch.VSAddIn.UI
{
	public interface IEditorWindowManager
	{
		Boolean CheckIfDocumentIsOpen( FilePath documentFileName );
		void RenameOpenDocument( FilePath originalDocumentFileName, FilePath newDocumentFileName );
		Dictionary<FilePath, String> GetInitialOpenDocumentContentAndStartWatchingForChanges();
        IEditorWindow ActiveWindow { get; }
    }
}

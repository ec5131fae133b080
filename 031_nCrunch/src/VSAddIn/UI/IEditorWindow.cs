/*
 * Contract for one open editor document. It is initialised with a window frame and enable flag,
 * then tracks open, close and activation state. It exposes the buffer content and cursor position,
 * and drives marker updates, navigation and marker-targeted commands.
 */
using System;
using nCrunch.Client;
using nCrunch.Client.Navigation;
using nCrunch.Common.IO;

namespace nCrunch.VSAddIn.UI
{
	public interface IEditorWindow
	{
		void Initialise(VSWindowFrame frame, Boolean systemIsEnabled);

		FilePath DocumentFilePath { get; }
		Boolean IsClosed { get; }

		Boolean IsInitialised { get; }

		void JumpTo( Int32 lineNumberToJumpTo, Int32 columnNumberToJumpTo );

		void OnClose();
		void OnOpen();
        
		void Activate();
		void Deactivate();

		UpdatedEditorContent GetWindowBufferContent();

		void UpdateMarkers();

		void ExecuteCommandWithNearestMarker(Type commandType);

        DocumentPosition GetCursorPosition();
    }
}

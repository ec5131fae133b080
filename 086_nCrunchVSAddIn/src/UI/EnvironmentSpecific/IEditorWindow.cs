/*
 * Contract for one editor window, initialised from a window frame and the system's enabled state.
 * It reports its document path and closed state, reacts to open, close and activation changes, and
 * exposes the buffer text and cursor position. It also refreshes markers, jumps to a line and
 * column, and runs a command against the nearest marker.
 */
using System;
using System.ComponentModel.Design;
using Microsoft.VisualStudio.Shell.Interop;
using nCrunch.Client.Navigation;
using nCrunch.Common.IO;

namespace nCrunch.VSAddIn.UI.EnvironmentSpecific
{
    public interface IEditorWindow
    {
        void Initialise(VSWindowFrame frame, bool systemIsEnabled);

        FilePath DocumentFilePath { get; }
        bool IsClosed { get; }

        void JumpTo(int lineNumberToJumpTo, int columnNumberToJumpTo);

        void OnClose();
        void OnOpen();
        void Activate();
        void Deactivate();

        string GetWindowBufferContent();

        void UpdateMarkers();

        void ExecuteCommandWithNearestMarker(Type commandType);
        DocumentPosition GetCursorPosition();
    }
}

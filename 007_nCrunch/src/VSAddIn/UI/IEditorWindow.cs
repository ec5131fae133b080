/*
 * Contract for one open editor window. It is initialised from a VSWindowFrame, tracks its open,
 * closed and active state, and reports its file path, buffer content and cursor position. It can
 * also jump to a line and column, refresh its markers, and run a command against the nearest
 * marker.
 */
using System;
using EnvDTE;
using nCrunch.Client;
using nCrunch.Client.Navigation;
using nCrunch.Common.IO;
using nCrunch.VSAddIn.UI.EnvironmentSpecific;

namespace nCrunch.VSAddIn.UI
{
    public interface IEditorWindow
    {
        void Initialise(VSWindowFrame frame, bool systemIsEnabled);

        FilePath DocumentFilePath { get; }

        bool IsClosed { get; }

        bool IsInitialised { get; }

        void JumpTo(int lineNumberToJumpTo, int columnNumberToJumpTo);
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

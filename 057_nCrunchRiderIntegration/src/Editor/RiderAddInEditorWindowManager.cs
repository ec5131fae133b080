/*
 * Runs a contextual command against the coverage marker nearest the stored caret position.
 * CurrentPosition and CaretPositionOnScreen must be set first. The method finds the tracked editor
 * for the position's file and asks its document for the nearest marker. It then builds a command
 * context, adds the main window handle, and sends it to the contextual command controller. Any
 * exception is logged, not rethrown.
 */
using System.Drawing;

namespace nCrunch.RiderIntegration.Editor;

public class RiderAddInEditorWindowManager : IAddInEditorWindowManager
{
	public RiderAddInEditorWindowManager(EditorTracker editorTracker)
	{
		EditorTracker = editorTracker;
	}

	public EditorTracker EditorTracker { get; }

	public DocumentPosition GetCurrentDocumentPosition()
	{
		return CurrentPosition;
	}

	public void ActiveWindowExecuteCommandWithNearestMarker(Type commandType)
	{
		try
		{
			if (CurrentPosition == null)
				return;

			var lineNumber = CurrentPosition.LineIndex;

			EditorTracker.Editors.TryGetValue(CurrentPosition.DocumentFilePath, out var trackedEditor);
			if (trackedEditor == null)
				return;

			// lineNumber goes by ref, so this call can move it, and the moved value is what goes
			// into the context.
			var coverageMarker = trackedEditor.Document.GetNearestMarkerToLine(ref lineNumber);

			if (coverageMarker == null)
				return;

			var mainWindowHandle = ServiceLocator.Get<IAutomationIntegratorShared>().GetMainWindowHandle();

			// The context gets lineNumber plus one, so a LineIndex of 9 is passed as 10.
			var commandContext = coverageMarker.CreateCommandContext(CaretPositionOnScreen, lineNumber + 1, CurrentPosition.DocumentFilePath);
			trackedEditor.PrepareCommandContext(commandContext);

			ServiceLocator.Get<IContextualCommandController>().ExecuteContextualCommand(commandType, commandContext.WithObject(mainWindowHandle).WithObject(UnderCursorContext.Instance));
		}
		catch (Exception e)
		{
			ServiceLocator.Get<IErrorHandler>().LogException(e);
		}
	}

    public nCrunch.Client.Navigation.DocumentPosition CurrentPosition { get; set; }
    public Point CaretPositionOnScreen { get; set; }
}

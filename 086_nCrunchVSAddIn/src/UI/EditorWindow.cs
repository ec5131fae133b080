/*
 * Binds a Visual Studio text view and its buffer to an EditorDocument. Initialise runs once per
 * frame: it reads the buffer, creates the document and registers this object as a buffer-edit sink
 * through a COM connection point. Two flags control the document: isActive, which follows system
 * enablement, and isClosed, which follows the window's open state. The document is opened only
 * when the window is active and not closed, so Activate, Deactivate, OnOpen and OnClose each check
 * the other flag. Edits flow from OnChangeLineText into DocumentChanged(true). A rename closes the
 * document and reopens it under the new path. Subclasses implement UpdateMarkers.
 */
using System;
using System.Drawing;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Navigation;
using nCrunch.Client.Synchronisation.SynchronisationEvents;
using nCrunch.Client.UI;
using nCrunch.Client.UI.ContextualCommands;
using nCrunch.Client.UI.ContextualCommands.Commands;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.VSAddIn.UI.ContentLines;
using nCrunch.VSAddIn.UI.EnvironmentSpecific;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

namespace nCrunch.VSAddIn.UI
{
    public abstract class EditorWindow : IEditorWindow, IVsTextLinesEvents
    {
        private IVsTextView textView;
        private bool hasTextChangeListener;
        /// <summary>
        /// Zero means no pending jump. JumpTo on a closed window stores the target here for OnOpen
        /// to replay.
        /// </summary>
        private int scrollToLine;
        private int scrollToColumn;
        private IVsTextLines textLines;
        private bool isInitialised;
        private EditorDocument document;
        private bool isActive;
        /// <summary>
        /// Starts true so that the first OnOpen performs the open sequence.
        /// </summary>
        private bool isClosed = true;
        private VSWindowFrame frame;
        /// <summary>
        /// The cookie returned by Advise; Unadvise needs it to detach the sink.
        /// </summary>
        private uint tokenForConnectionPoint;
        protected FilePath _documentFilePath;

        protected EditorWindow() { }

        /// <summary>
        /// Runs only once. If the view has no buffer, document stays null, no listener is attached,
        /// and OnOpen later does nothing.
        /// </summary>
        public virtual void Initialise(VSWindowFrame frame, bool systemIsEnabled)
        {
            if (isInitialised)
            {
                return;
            }

            _documentFilePath = frame.DocumentFilePath;
            textView = frame.TextView;
            this.frame = frame;

            var trackingPointFactory = ServiceLocator.Get<ITextTrackingPointFactory>();
            TextView.GetBuffer(out textLines);

            if (textLines != null)
            {
                trackingPointFactory.TextLines = textLines;
                document = new EditorDocument(this, trackingPointFactory);
                AddTextChangeListener();
            }

            isActive = systemIsEnabled;
            isInitialised = true;
        }

        /// <summary>
        /// Subscriptions are keyed by path, so the old one is removed before the frame is refreshed
        /// to read the new path. Closing the document publishes closed events for the old path. The
        /// document is reopened under the new path only if active, with its content published
        /// unmapped.
        /// </summary>
        private void DocumentRenamed(DteDocumentRenamedEvent d)
        {
            EventRouter.UnsubscribeFrom<DteDocumentRenamedEvent>(DocumentRenamed, _documentFilePath);
            document.Close();
            var previousFilePath = _documentFilePath;
            frame.Refresh();
            _documentFilePath = frame.DocumentFilePath;
            EventRouter.SubscribeTo<DteDocumentRenamedEvent>(DocumentRenamed, EventSubscriptionThread.UIThread, _documentFilePath);
            ServiceLocator.Get<IEditorWindowManager>().RenameOpenDocument(previousFilePath, _documentFilePath);
            if (isActive)
            {
                document.Open();
                document.DocumentChanged(false);
            }
        }

        /// <summary>
        /// Opening the document again creates a fresh line tracker seeded from the buffer.
        /// </summary>
        public void Activate()
        {
            isActive = true;
            if (!isClosed)
            {
                document?.Open();
            }
        }

        public virtual void Deactivate()
        {
            isActive = false;
            if (!isClosed)
                document?.Close();
        }

        /// <summary>
        /// Acts only on a transition from closed, and only when Initialise found a buffer. The
        /// document is opened before DocumentChanged so that its tracker and subscriptions exist. A
        /// pending jump is replayed last; a stored line of 0 or less is not replayed.
        /// </summary>
        public void OnOpen()
        {
            if ((isClosed) && (document != null))
            {
                isClosed = false;
                if (isActive)
                {
                    document.Open();
                }
                EventRouter.SubscribeTo<DteDocumentRenamedEvent>(DocumentRenamed, EventSubscriptionThread.UIThread, _documentFilePath);
                EventRouter.SubscribeTo<CodeCoverageNeedsUpdatingEvent>(CoverageNeedsUpdating, EventSubscriptionThread.UIThread);
                AddTextChangeListener();

                if (isActive)
                {
                    document.DocumentChanged(false);
                }

                if (scrollToLine > 0)
                {
                    JumpTo(scrollToLine, scrollToColumn);
                }
            }
        }

        /// <summary>
        /// Mirrors OnOpen. The document is closed only if it was opened, meaning the window was
        /// active.
        /// </summary>
        public virtual void OnClose()
        {
            if (!isClosed)
            {
                if (isActive)
                    document?.Close();
                EventRouter.UnsubscribeFrom<DteDocumentRenamedEvent>(DocumentRenamed, _documentFilePath);
                EventRouter.UnsubscribeFrom<CodeCoverageNeedsUpdatingEvent>(CoverageNeedsUpdating);

                RemoveTextChangeListener();
                isClosed = true;
            }
        }

        private void CoverageNeedsUpdating(CodeCoverageNeedsUpdatingEvent d)
        {
            UpdateMarkers();
        }

        private void AddTextChangeListener()
        {
            if (hasTextChangeListener)
            {
                return;
            }

            GetTextChangeListenerHub().Advise(this, out tokenForConnectionPoint);
            hasTextChangeListener = true;
        }

        private void RemoveTextChangeListener()
        {
            if (!hasTextChangeListener)
            {
                return;
            }

            GetTextChangeListenerHub().Unadvise(tokenForConnectionPoint);
            hasTextChangeListener = false;
        }

        /// <summary>
        /// The buffer is cast to the COM connection-point container, and the point for buffer-edit
        /// events is looked up by the IVsTextLinesEvents interface GUID.
        /// </summary>
        private IConnectionPoint GetTextChangeListenerHub()
        {
            var connectionPointContainer = (IConnectionPointContainer)textLines;

            var connectionPointGuid = typeof(IVsTextLinesEvents).GUID;
            connectionPointContainer.FindConnectionPoint(ref connectionPointGuid, out var connectionPoint);
            return connectionPoint;
        }

        protected IVsTextView TextView => textView;

        public FilePath DocumentFilePath => _documentFilePath;
        
        /// <summary>
        /// Takes 1-based line and column numbers and converts them to 0-based. For example, (10, 5)
        /// navigates to line index 9, column 4. Start and end are equal, so the caret is placed
        /// with no selection. On a closed window the jump is deferred.
        /// </summary>
        public void JumpTo(int lineNumberToJumpTo, int columnNumberToJumpTo)
        {
            if (IsClosed)
            {
                scrollToLine = lineNumberToJumpTo;
                scrollToColumn = columnNumberToJumpTo;
                return;
            }

            scrollToLine = 0;
            var selectionLineIndex = lineNumberToJumpTo - 1;
            var selectionColumnIndex = columnNumberToJumpTo - 1;

            var tm = ServiceLocator.Get<IVsPackageServiceProvider>().GetServiceGlobal(typeof(VsTextManagerClass)) as IVsTextManager;
            var logicalView = VSConstants.LOGVIEWID_TextView;
            tm.NavigateToLineAndColumn(textLines, ref logicalView, selectionLineIndex, selectionColumnIndex, selectionLineIndex, selectionColumnIndex);
        }


        public bool IsClosed => isClosed;
        protected CoverageMarker[] Markers => document.Markers;

        /// <summary>
        /// The caret row selects the nearest marker at or above it, and row then holds that
        /// marker's line. lineBeingMapped is that row plus one. The menu point is the view point
        /// offset by the main window's screen position plus 25 and 100 pixels. For example, with
        /// the caret on row 7 and the nearest marker on row 5, lineBeingMapped is 6. Any exception
        /// is logged instead of propagating.
        /// </summary>
        public void ExecuteCommandWithNearestMarker(Type commandType)
        {
            try
            {
                if (!isActive || document == null)
                {
                    return;
                }

                TextView.GetCaretPos(out var row, out _);

                var candidateForMarker = document.GetNearestMarkerToLine(ref row);
                CoverageMarker marker = null;
                if (candidateForMarker != null)
                {
                    marker = candidateForMarker;
                }

                if (marker == null)
                {
                    return;
                }

                var lineBeingMapped = row + 1;
                var pointOfLine = new POINT[1];

                TextView.GetPointOfLineColumn(lineBeingMapped, 0, pointOfLine);
                var mainWindowHandle = ServiceLocator.Get<IAutomationIntegrator>().GetMainWindowHandle();
                var mainWindowLocationInScreenSpace = new NCrunch.VSAddIn.UI.Win32.RECT();
                NCrunch.VSAddIn.UI.Win32.GetWindowRect(mainWindowHandle, ref mainWindowLocationInScreenSpace);
                var cursorLocationInScreenSpace = new Point(pointOfLine[0].x + mainWindowLocationInScreenSpace.Left + 25, pointOfLine[0].y + mainWindowLocationInScreenSpace.Top + 100);
                var commandContext = marker.CreateCommandContext(cursorLocationInScreenSpace, lineBeingMapped, _documentFilePath);
                
                var cmd = ServiceLocator.Get<IContextualCommandController>();
                cmd.ExecuteContextualCommand(commandType, commandContext.WithObject(mainWindowHandle).WithObject(UnderCursorContext.Instance));
            }
            catch (Exception err)
            {
                ServiceLocator.Get<IErrorHandler>().LogException(err);
            }
        }

        public DocumentPosition GetCursorPosition()
        {
            TextView.GetCaretPos(out var row, out var column);
            return new DocumentPosition(_documentFilePath, row, column);
        }

        /// <summary>
        /// Each buffer edit while active remaps markers and publishes the content. Exceptions are
        /// logged so they do not propagate back into the editor's event callback.
        /// </summary>
        public virtual void OnChangeLineText(TextLineChange[] pTextLineChange, int fLast)
        {
            try
            {
                if (isActive)
                {
                    document.DocumentChanged(true);
                }
            }
            catch (Exception err)
            {
                ServiceLocator.Get<IErrorHandler>().LogException(err);
            }
        }

        /// <summary>
        /// Reads from (0, 0) to the end of the last line. lineCount actually holds the last line's
        /// index. For example, a 3-line buffer whose last line has 7 characters reads up to (2, 7).
        /// </summary>
        public string GetWindowBufferContent()
        {
            if (isClosed)
            {
                return null;
            }

            if (document == null)
            {
                return null;
            }

            textLines.GetLastLineIndex(out var lineCount, out _);
            textLines.GetLengthOfLine(lineCount, out var totalContentLength);

            textLines.GetLineText(0, 0, lineCount, totalContentLength, out var containingFileContent);

            return containingFileContent;
        } 

        public void OnChangeLineAttributes(int iFirstLine, int iLastLine)
        {
        }

        public abstract void UpdateMarkers();

        /// <summary>
        /// SB_VERT selects the vertical scrollbar. For a layered view, the top row is translated
        /// from the topmost layer's local line to the base buffer line. Any non-zero HRESULT or
        /// missing layer falls back to the raw scroll position.
        /// </summary>
        protected int getTopRow()
        {
            const int SB_VERT = 1;
            TextView.GetScrollInfo(SB_VERT, out _, out _, out _, out var topRow);
            if (!(TextView is IVsLayeredTextView layeredTextView))
            {
                return topRow;
            }

            if (layeredTextView.GetTopmostLayer(out var textLayer) != 0)
            {
                return topRow;
            }

            if (textLayer == null)
            {
                return topRow;
            }

            if (textLayer.LocalLineIndexToBase(topRow, 0, out var baseLine, out _) != 0)
            {
                return topRow;
            }

            return baseLine;
        }
    }
}

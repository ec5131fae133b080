// ReSharper disable InconsistentNaming

using System;
using System.Drawing;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using NCrunch.VSAddIn.UI;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Navigation;
using nCrunch.Client.Synchronisation.SynchronisationEvents;
using nCrunch.Client.UI.ContextualCommands;
using nCrunch.Client.UI.ContextualCommands.Commands;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.VSAddIn.UI.EnvironmentSpecific;

namespace nCrunch.VSAddIn.UI
{
    /// <summary>
    /// Base class for an editor window that ties one text view and its buffer to an EditorDocument.
    /// It tracks whether the window is open and whether the system is enabled, and the document is
    /// opened only when both hold. It listens for buffer edits through a COM connection point and
    /// forwards them to the document. Subclasses supply UpdateMarkers to redraw coverage markers.
    /// </summary>
    public abstract class EditorWindow : IEditorWindow, IVsTextLinesEvents
    {
        private IVsTextView textView;
        private bool textLinesConnected;
        /// <summary>
        /// Holds a line requested through JumpTo while the window was closed; zero means nothing is
        /// pending, and OnOpen replays any non-zero value.
        /// </summary>
        private int pendingJumpToLine;
        private int pendingJumpToColumn;
        private IVsTextLines textLines;
        private bool initialised;
        private EditorDocument document;
        private bool systemEnabled;
        private VSWindowFrame frame;
        /// <summary>
        /// Cookie returned by Advise, kept so DisconnectTextLines can pass it to Unadvise.
        /// </summary>
        private uint eventsToken;
        protected FilePath _documentFilePath;

        public abstract void UpdateMarkers();

        /// <summary>
        /// Starts as true so that the first OnOpen call passes its closed check and sets the window
        /// up.
        /// </summary>
        private bool windowClosed = true;

        protected EditorWindow()
        {
        }

        /// <summary>
        /// Runs only once, and later calls return at once. If the view has no buffer, document
        /// stays null and the open, activate and command methods that check for null do nothing.
        /// </summary>
        public virtual void Initialise(VSWindowFrame frame, bool systemIsEnabled)
        {
            if (initialised)
                return;

            _documentFilePath = frame.DocumentFilePath;
            textView = frame.TextView;
            this.frame = frame;

            var trackingPointFactory = ServiceLocator.Get<ITextTrackingPointFactory>();
            TextView.GetBuffer(out textLines);
            if (textLines != null)
            {
                // The factory comes from the service locator, so its TextLines is pointed at this
                // buffer before the document that uses it is built.
                trackingPointFactory.TextLines = textLines;
                document = new EditorDocument(this, trackingPointFactory);
                ConnectTextLines();
            }

            systemEnabled = systemIsEnabled;
            initialised = true;
        }

        private void handleDocumentRenamedEvent(DteDocumentRenamedEvent d)
        {
            // The subscription is keyed by path, so it must be removed under the old path before
            // the path changes; it is added again under the new path further down.
            EventRouter.UnsubscribeFrom<DteDocumentRenamedEvent>(handleDocumentRenamedEvent, _documentFilePath);
            // When the system is enabled, the document is closed before the path changes and reopened
            // afterwards, so it is registered under the new path and then re-analysed.
            if (systemEnabled)
                document.Close();
            var oldPath = _documentFilePath;
            // Refreshing the frame makes DocumentFilePath return the renamed path, which is then
            // read into _documentFilePath.
            frame.Refresh();
            _documentFilePath = frame.DocumentFilePath;
            EventRouter.SubscribeTo<DteDocumentRenamedEvent>(handleDocumentRenamedEvent, EventSubscriptionThread.UI, _documentFilePath);
            ServiceLocator.Get<IEditorWindowManager>().RenameOpenDocument(oldPath, _documentFilePath);
            if (systemEnabled)
            {
                document.Open();
                document.DocumentChanged(false);
            }
        }

        /// <summary>
        /// Enabling while the window is closed only records the flag, and OnOpen opens the document
        /// later.
        /// </summary>
        public void Activate()
        {
            systemEnabled = true;
            if (!windowClosed)
            {
                if (document != null)
                    document.Open();
            }
        }

        /// <summary>
        /// The mirror of Activate: the document is closed only if the window is currently open.
        /// </summary>
        public virtual void Deactivate()
        {
            systemEnabled = false;
            if (!windowClosed)
            {
                if (document != null)
                    document.Close();
            }
        }

        /// <summary>
        /// Acts only on a closed window that has a document, so repeated open notifications do
        /// nothing. windowClosed is cleared first so the pending JumpTo below navigates instead of
        /// being stored again.
        /// </summary>
        public void OnOpen()
        {
            if (windowClosed && document != null)
            {
                windowClosed = false;
                if (systemEnabled)
                    document.Open();
                EventRouter.SubscribeTo<DteDocumentRenamedEvent>(handleDocumentRenamedEvent, EventSubscriptionThread.UI, _documentFilePath);
                EventRouter.SubscribeTo<CodeCoverageNeedsUpdatingEvent>(refreshCoverageMarkers, EventSubscriptionThread.UI);
                ConnectTextLines();
                if (systemEnabled)
                    document.DocumentChanged(false);
                // JumpTo resets pendingJumpToLine to zero, so a stored jump is replayed once.
                if (pendingJumpToLine > 0)
                    JumpTo(pendingJumpToLine, pendingJumpToColumn);
            }
        }

        public virtual void OnClose()
        {
            if (!windowClosed)
            {
                if (systemEnabled && document != null)
                    document.Close();
                EventRouter.UnsubscribeFrom<DteDocumentRenamedEvent>(handleDocumentRenamedEvent, _documentFilePath);
                // The coverage subscription was made without a key, so null is passed when
                // removing it.
                EventRouter.UnsubscribeFrom<CodeCoverageNeedsUpdatingEvent>(refreshCoverageMarkers, null);
                DisconnectTextLines();
                windowClosed = true;
            }
        }

        private void refreshCoverageMarkers(CodeCoverageNeedsUpdatingEvent d)
        {
            UpdateMarkers();
        }

        /// <summary>
        /// The flag makes this idempotent; Initialise and OnOpen both call it, and only the first
        /// call advises.
        /// </summary>
        private void ConnectTextLines()
        {
            if (textLinesConnected)
                return;
            getTextLinesConnectionPoint().Advise(this, out eventsToken);
            textLinesConnected = true;
        }

        private void DisconnectTextLines()
        {
            if (!textLinesConnected)
                return;
            getTextLinesConnectionPoint().Unadvise(eventsToken);
            textLinesConnected = false;
        }

        private IConnectionPoint getTextLinesConnectionPoint()
        {
            // The buffer is cast to IConnectionPointContainer, so it must support COM connection
            // points; the point is found by the GUID of IVsTextLinesEvents.
            var connectionPointContainer = (IConnectionPointContainer)textLines;
            var guidTextLinesEvents = typeof (IVsTextLinesEvents).GUID;
            IConnectionPoint connectionPoint;
            connectionPointContainer.FindConnectionPoint(ref guidTextLinesEvents, out connectionPoint);
            return connectionPoint;
        }

        protected IVsTextView TextView
        {
            get { return textView; }
        }

        public FilePath DocumentFilePath
        {
            get { return _documentFilePath; }
        }

        public void JumpTo(int lineNumberToJumpTo, int columnNumberToJumpTo)
        {
            if (IsClosed)
            {
                pendingJumpToLine = lineNumberToJumpTo;
                pendingJumpToColumn = columnNumberToJumpTo;
            }
            else
            {
                pendingJumpToLine = 0;
                lineNumberToJumpTo--;
                columnNumberToJumpTo--;

                var textManager = ServiceLocator.Get<IVsPackageServiceProvider>().GetServiceGlobal(
                    typeof (VsTextManagerClass)) as IVsTextManager;

                Guid logicalView = VSConstants.LOGVIEWID_TextView;
                textManager.NavigateToLineAndColumn(textLines, ref logicalView, lineNumberToJumpTo,
                    columnNumberToJumpTo, lineNumberToJumpTo, columnNumberToJumpTo);
            }
        }

        public bool IsClosed
        {
            get { return windowClosed; }
        }

        protected CoverageMarker[] Markers
        {
            get { return document.Markers; }
        }

        public void ExecuteCommandWithNearestMarker(Type commandType)
        {
            // Nothing is done when the system is disabled or there is no document.
            if (!systemEnabled || document == null)
                return;

            try
            {
                int line, column;
                TextView.GetCaretPos(out line, out column);
                // line is passed by ref, and the value it holds afterwards is treated as the
                // marker's line.
                var marker = document.GetNearestMarkerToLine(ref line);

                if (marker == null)
                    return;

                var markerLine = line + 1;
                var points = new POINT[1];
                // Gets the view-relative pixel point of column 0 on markerLine.
                TextView.GetPointOfLineColumn(markerLine, 0, points);
                var mainWindowHandle = ServiceLocator.Get<IAutomationIntegrator>().GetMainWindowHandle();
                var mainWindowSize = new NCrunch.VSAddIn.UI.Win32.RECT();
                NCrunch.VSAddIn.UI.Win32.GetWindowRect(mainWindowHandle, ref mainWindowSize);
                // The view point is offset by the main window's top-left corner plus a fixed 25,
                // 100. For example, point (40, 200) in a window at (100, 50) gives (165, 350).
                var caretScreenPosition = new System.Drawing.Point(points[0].x + mainWindowSize.Left + 25, points[0].y + mainWindowSize.Top + 100);

                var commandContext = marker.CreateCommandContext(caretScreenPosition, markerLine, _documentFilePath);
                ServiceLocator.Get<IContextualCommandController>().ExecuteContextualCommand(commandType, commandContext.WithObject(mainWindowHandle).WithObject(UnderCursorContext.Instance));
            }
            catch (Exception ex)
            {
                // Failures are logged rather than thrown, so a command invoked from the editor
                // cannot raise an exception to its caller.
                ServiceLocator.Get<IErrorHandler>().LogException(ex);
            }
        }

        public DocumentPosition GetCursorPosition()
        {
            int line, column;
            // The caret values are used as returned by the text view, with no 1-based conversion
            // as in JumpTo.
            TextView.GetCaretPos(out line, out column);
            var position = new DocumentPosition(_documentFilePath, line, column);
            return position;
        }

        /// <summary>
        /// Buffer callback for each text edit; it marks the document changed with true, and the try
        /// block keeps exceptions from escaping into the editor's event call.
        /// </summary>
        public virtual void OnChangeLineText(TextLineChange[] pTextLineChange, int fLast)
        {
            try
            {
                if (systemEnabled)
                    document.DocumentChanged(true);
            }
            catch (Exception ex)
            {
                ServiceLocator.Get<IErrorHandler>().LogException(ex);
            }
        }

        public string GetWindowBufferContent()
        {
            if (windowClosed || document == null)
                return null;

            int line, index;
            textLines.GetLastLineIndex(out line, out index);

            int lineLength;
            textLines.GetLengthOfLine(line, out lineLength);

            string content;
            textLines.GetLineText(0, 0, line, lineLength, out content);

            return content;
        }

        /// <summary>
        /// Required by IVsTextLinesEvents; attribute changes are ignored.
        /// </summary>
        public void OnChangeLineAttributes(int iFirstLine, int iLastLine)
        {
        }

        /// <summary>
        /// Returns the top visible line of the view, mapped to the base buffer line when the view
        /// has a topmost text layer. If any step of that mapping fails, it falls back to the view's
        /// own row.
        /// </summary>
        protected int getTopRow()
        {
            int row;
            IVsTextLayer textLayer;
            int topLineReference;
            int topLinePartial;

            // The argument 1 selects the vertical scroll bar. topLinePartial serves as a throwaway
            // for several out values, and only row is used.
            TextView.GetScrollInfo(1, out topLinePartial, out topLineReference, out topLinePartial, out row);

            var layeredTextView = TextView as IVsLayeredTextView;
            if (layeredTextView == null)
                return row;

            if (layeredTextView.GetTopmostLayer(out textLayer) != VSConstants.S_OK || textLayer == null)
                return row;

            int baseTopLine;
            // Maps the layer-local row at column 0 to its line in the base buffer, and the mapped
            // line is returned only on S_OK.
            if (textLayer.LocalLineIndexToBase(row, 0, out baseTopLine, out topLinePartial) != VSConstants.S_OK)
                return row;

            return baseTopLine;
        }
    }
}

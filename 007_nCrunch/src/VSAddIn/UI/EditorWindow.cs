/*
 * Connects a Visual Studio text view and its buffer to an EditorDocument, which gets the buffer's
 * full text and supplies coverage markers. Initialise binds the frame, view and buffer a single
 * time. OnOpen and OnClose attach and detach the rename, coverage and buffer-change listeners.
 * Activate and Deactivate open or close the EditorDocument, but only while the window is open.
 * While the window is open and active, the whole buffer text is pushed on open, on rename and on
 * each line text change, and a jump requested while closed is stored and replayed by OnOpen.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;
using nCrunch.Client.UI;
using nCrunch.Client.UI.ContextualCommands;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Client;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Client.Navigation;
using nCrunch.Client.Synchronisation.SynchronisationEvents;
using nCrunch.Client.UI.ContextualCommands.Commands;
using nCrunch.VSAddIn.UI.EnvironmentSpecific;
using IVsTextView = Microsoft.VisualStudio.TextManager.Interop.IVsTextView;
using VSConstants = Microsoft.VisualStudio.VSConstants;
using nCrunch.Client.Model;
using nCrunch.Client.Model.ModelEvents;

namespace nCrunch.VSAddIn.UI
{
	public abstract class EditorWindow : IEditorWindow, IVsTextLinesEvents, IEditorDocument
	{
		private IVsTextView _textView;
		/// <summary>
		/// Starts true so that the first OnOpen does its set-up; OnClose sets it back to true.
		/// </summary>
		private bool _isClosed = true;
		/// <summary>
		/// Guards Advise and Unadvise so the buffer listener is never registered twice or removed
		/// without a cookie.
		/// </summary>
		private bool _isRegisteredForBufferChangeEvents;
		/// <summary>
		/// A pending 1-based line stored by JumpTo while closed; zero means no jump is pending.
		/// </summary>
		private int _documentLineToStartFrom;
		private int _documentColumnToStartFrom;
		private IVsTextLines _textBuffer;
		protected FilePath _documentFilePath;
		private bool _isInitialised;
		private EditorDocument _editorDocument;
		private bool _isActive;
		private VSWindowFrame _frame;
		/// <summary>
		/// Cookie returned by Advise; Unadvise needs it to detach this listener.
		/// </summary>
		private uint _bufferChangeEventsRegistrationCookie;

		public abstract bool IsInitialised { get; }

		/// <summary>
		/// Later calls return at once, even with another frame. If the view has no buffer,
		/// _editorDocument stays null, so the open and activate paths that check it do nothing, yet
		/// the window still counts as initialised.
		/// </summary>
		public virtual void Initialise(VSWindowFrame frame, bool systemIsEnabled)
		{
			if (_isInitialised)
				return;

			_documentFilePath = frame.DocumentFilePath;
			_textView = frame.TextView;
			_frame = frame;

			var trackingPointFactory = ServiceLocator.Get<ITextTrackingPointFactory>();
			TextView.GetBuffer(out _textBuffer);
	        if (_textBuffer != null)
	        {
			    // The tracking point factory from the service locator is given this buffer before
			    // the document's line tracker factory is built on it.
			    trackingPointFactory.TextLines = _textBuffer;

			    _editorDocument = new EditorDocument(this, new VsEditorWindowLineTrackerFactory(trackingPointFactory));

	            // Listening starts here while still closed; OnOpen's own call is then a no-op
	            // unless OnClose unregistered in between.
	            registerForBufferChangeEvents();
	        }

		    // The system-enabled flag decides whether the document starts active.
		    _isActive = systemIsEnabled;
		    _isInitialised = true;
		}

	    private void dteDocumentRenamed(DteDocumentRenamedEvent e)
	    {
	        RenameDocument();
	    }

	    /// <summary>
	    /// Order matters: unsubscribe and close under the old path, refresh the frame to read the
	    /// new path, resubscribe under it, have the manager re-key its map, then reopen and resend
	    /// the content under the new name.
	    /// </summary>
	    protected virtual void RenameDocument()
	    {
            EventRouter.UnsubscribeFrom<DteDocumentRenamedEvent>(dteDocumentRenamed, _documentFilePath);
	        
	        if (_isActive)
	            _editorDocument.Close();

	        var originalDocumentFilePath = _documentFilePath;

	        _frame.Refresh();
	        _documentFilePath = _frame.DocumentFilePath;

            EventRouter.SubscribeTo<DteDocumentRenamedEvent>(dteDocumentRenamed, documentFilePath: _documentFilePath);
            ServiceLocator.Get<IEditorWindowManager>().RenameOpenDocument(originalDocumentFilePath, _documentFilePath);

            if (_isActive)
            {
                _editorDocument.Open();
                // Passes false here and in OnOpen, but true for edits in OnChangeLineText.
                _editorDocument.DocumentChanged(false, GetWindowBufferContent());
            }
	    }

        public void Activate()
        {
            // The flag is set even while closed, so a later OnOpen opens the document.
            _isActive = true;

            if (!_isClosed && _editorDocument != null)
                _editorDocument.Open();
        }

	    public virtual void Deactivate()
        {
            _isActive = false;

            if (!_isClosed && _editorDocument != null)
                _editorDocument.Close();
        }

		/// <summary>
		/// Repeat calls do nothing, and so does a window with no EditorDocument. The closed flag is
		/// cleared first so that the replayed JumpTo navigates instead of storing the position
		/// again.
		/// </summary>
		public void OnOpen()
		{
		    if (_isClosed && _editorDocument != null)
		    {
		        _isClosed = false;

		        if (_isActive)
                    _editorDocument.Open();

		        EventRouter.SubscribeTo<DteDocumentRenamedEvent>(dteDocumentRenamed, documentFilePath: _documentFilePath);
		        EventRouter.SubscribeTo<CodeCoverageNeedsUpdatingEvent>(CodeCoverageNeedsUpdating);

		        registerForBufferChangeEvents();

                if (_isActive)
		            _editorDocument.DocumentChanged(false, GetWindowBufferContent());

		        // Example: JumpTo(12, 5) while closed stores 12 and 5; here 12 > 0, so JumpTo runs
		        // again now that the window is open and resets the stored line to 0.
		        if (_documentLineToStartFrom > 0)
		            JumpTo(_documentLineToStartFrom, _documentColumnToStartFrom);
		    }
		}

	    /// <summary>
	    /// Undoes OnOpen, including the buffer listener that Initialise registered.
	    /// </summary>
	    public virtual void OnClose()
	    {
	        if (!_isClosed)
	        {
                if (_isActive && _editorDocument != null)
                    _editorDocument.Close();

                EventRouter.UnsubscribeFrom<DteDocumentRenamedEvent>(dteDocumentRenamed, _documentFilePath);
                EventRouter.UnsubscribeFrom<CodeCoverageNeedsUpdatingEvent>(CodeCoverageNeedsUpdating);
	            unregisterForBufferChangeEvents();

	            _isClosed = true;
	        }
	    }

	    private void CodeCoverageNeedsUpdating(CodeCoverageNeedsUpdatingEvent e)
        {
           UpdateMarkers();
        }

	    public abstract void UpdateMarkers();

	    private void registerForBufferChangeEvents()
		{
			if (_isRegisteredForBufferChangeEvents)
				return;

            getBufferChangeConnectionPoint().Advise(this, out _bufferChangeEventsRegistrationCookie);
			_isRegisteredForBufferChangeEvents = true;
		}

		private void unregisterForBufferChangeEvents()
		{
			if (!_isRegisteredForBufferChangeEvents)
				return;

			getBufferChangeConnectionPoint().Unadvise(_bufferChangeEventsRegistrationCookie);
			_isRegisteredForBufferChangeEvents = false;
		}

        /// <summary>
        /// Casts the buffer to the COM connection point container and finds the point for
        /// IVsTextLinesEvents by its interface GUID, so Advise routes OnChangeLineText and
        /// OnChangeLineAttributes to this object.
        /// </summary>
        private IConnectionPoint getBufferChangeConnectionPoint()
		{
			var connectionPointContainer = (IConnectionPointContainer)_textBuffer;

			IConnectionPoint connectionPoint;
			var guid = typeof (IVsTextLinesEvents).GUID;
			connectionPointContainer.FindConnectionPoint(ref guid, out connectionPoint);
			return connectionPoint;
		}

        protected IVsTextView TextView
		{
			get { return _textView; }
		}

        public FilePath DocumentFilePath
		{
			get { return _documentFilePath; }
		}

		/// <summary>
		/// Takes a 1-based line and column and converts them to the 0-based values
		/// NavigateToLineAndColumn expects. The same point is given as start and end. Example: (10,
		/// 1) goes to line index 9, column 0. Clearing _documentLineToStartFrom cancels any pending
		/// jump.
		/// </summary>
		public void JumpTo(int lineNumberToJumpTo, int columnNumberToJumpTo)
		{
			if (IsClosed)
			{
				_documentLineToStartFrom = lineNumberToJumpTo;
				_documentColumnToStartFrom = columnNumberToJumpTo;
				return;
			}

			_documentLineToStartFrom = 0;

			var lineToJumpToO = lineNumberToJumpTo - 1;
			var columnToJumpToO = columnNumberToJumpTo - 1;

			var textManager = ServiceLocator.Get<IVsPackageServiceProvider>().GetServiceGlobal(typeof (VsTextManagerClass)) as IVsTextManager;
			var logicalView = VSConstants.LOGVIEWID_TextView;
			textManager.NavigateToLineAndColumn(
				_textBuffer,
				ref logicalView,
				lineToJumpToO,
				columnToJumpToO,
				lineToJumpToO,
				columnToJumpToO);
		}

        /// <summary>
        /// Reads the user's language preferences for the buffer's language service; the one-element
        /// array with guidLang set picks the language. A return of 0 (S_OK) gives that tab size,
        /// and anything else falls back to 4.
        /// </summary>
        public int GetTabSize()
        {
            var textManager = ServiceLocator.Get<IVsPackageServiceProvider>().GetServiceGlobal(typeof(VsTextManagerClass)) as IVsTextManager;

            Guid languageServiceId;
            _textBuffer.GetLanguageServiceID(out languageServiceId);

            var storage = new LANGPREFERENCES[1];
            storage[0].guidLang = languageServiceId;

            if (textManager.GetUserPreferences(null, null, storage, null) == 0)
                return (int)storage[0].uTabSize;

            return 4;
        }

        public bool IsClosed
		{
			get { return _isClosed; }
		}

		public CoverageMarker[] Markers
		{
			get { return _editorDocument.Markers; }
		}

		/// <summary>
		/// Does nothing when inactive or without a document, and logs any exception instead of
		/// throwing.
		/// </summary>
		public void ExecuteCommandWithNearestMarker(Type commandType)
		{
			if (!_isActive || _editorDocument == null)
				return;

			try
			{
				int documentLine;

				int column;
				TextView.GetCaretPos(out documentLine, out column);

				// The caret line is 0-based and is passed by ref, so the nearest marker lookup can
				// move it to the marker's line.
				var marker = _editorDocument.GetNearestMarkerToLine(ref documentLine);

				if (marker != null)
				{
					var documentLineForMessage = documentLine + 1;

					var points = new POINT[1];
					TextView.GetPointOfLineColumn(documentLineForMessage, 0, points);

					var mainWindow = ServiceLocator.Get<IAutomationIntegratorShared>().GetMainWindowHandle();
					Win32.RECT windowRectangle;
					windowRectangle = new Win32.RECT();
					Win32.GetWindowRect(mainWindow, ref windowRectangle);

					// Screen position: the view point, plus the main window's top-left corner,
					// plus a fixed 25/100 offset. Example: point (40, 200) in a window at left
					// 100, top 50 gives (165, 350).
					var commandLocation = new Point(points[0].x + windowRectangle.Left + 25, points[0].y + windowRectangle.Top + 100);

					var commandContext = marker.CreateCommandContext(commandLocation, documentLineForMessage, _documentFilePath);
                    PrepareCommandContext(commandContext);

					ServiceLocator.Get<IContextualCommandController>().ExecuteContextualCommand(commandType, commandContext
					    .WithObject(mainWindow)
					    .WithObject(UnderCursorContext.Instance));
				}
			}
			catch (Exception exception)
			{
				ServiceLocator.Get<IErrorHandler>().LogException(exception);
			}
		}
        
		/// <summary>
		/// Hook for subclasses to add to the context; empty by default.
		/// </summary>
		protected virtual void PrepareCommandContext(CommandContext context)
        {
        }

		/// <summary>
		/// Returns the caret line and column as the view reports them, 0-based, unlike JumpTo's
		/// 1-based input.
		/// </summary>
		public DocumentPosition GetCursorPosition()
		{
			int lineNumber;
			int columnNumber;

			TextView.GetCaretPos(out lineNumber, out columnNumber);

			return new DocumentPosition(_documentFilePath, lineNumber, columnNumber);
		}

		/// <summary>
		/// Buffer-change callback; it ignores which lines changed and resends the whole buffer.
		/// Exceptions are logged so they do not reach the editor's event call.
		/// </summary>
		public virtual void OnChangeLineText(TextLineChange[] pTextLineChange, int fLast)
		{
			try
			{
				if (_isActive)
					_editorDocument.DocumentChanged(true, GetWindowBufferContent());
			}
			catch (Exception exception)
			{
				ServiceLocator.Get<IErrorHandler>().LogException(exception);
			}
		}

        /// <summary>
        /// Returns null when closed or without a document. The text spans from (0,0) to the end of
        /// the last line. Example: a 3-line buffer ending in "}" gives last index 2 and length 1,
        /// so the text from (0,0) to (2,1) is read.
        /// </summary>
        public UpdatedEditorContent GetWindowBufferContent()
		{
			if (_isClosed || _editorDocument == null)
				return null;

			int lastLineIndex;
			int textLengthIfLastLine;

			_textBuffer.GetLastLineIndex(out lastLineIndex, out textLengthIfLastLine);

			int lengthOfLastLine;
			_textBuffer.GetLengthOfLine(lastLineIndex, out lengthOfLastLine);

			string content;

			_textBuffer.GetLineText(0, 0, lastLineIndex, lengthOfLastLine, out content);

			return new UpdatedEditorContent(content);
		}

		/// <summary>
		/// Attribute changes are ignored.
		/// </summary>
		public void OnChangeLineAttributes(int iFirstLine, int iLastLine)
		{
		}

        /// <summary>
        /// The first visible unit of scroll bar 1 is in view lines. When the view is layered, the
        /// topmost layer maps it to a base buffer line. Any failed or missing step falls back to
        /// the unmapped value.
        /// </summary>
        protected int getTopRow()
        {
            int minUnit, maxUnit, visibleUnits, firstVisibleUnit;
            TextView.GetScrollInfo(1, out minUnit, out maxUnit, out visibleUnits, out firstVisibleUnit);

            var layered = TextView as IVsLayeredTextView;
            
            if (layered == null)
                return firstVisibleUnit;

            IVsTextLayer layer;

            if (layered.GetTopmostLayer(out layer) != VSConstants.S_OK)
                return firstVisibleUnit;

            if (layer == null)
                return firstVisibleUnit;

            int baseLine;
            int locLine;
            if (layer.LocalLineIndexToBase(firstVisibleUnit, 0, out baseLine, out locLine) != VSConstants.S_OK)
                return firstVisibleUnit;

            return baseLine;
        }
    }
}

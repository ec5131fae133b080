/*
 * Tracks one IEditorWindow per open code document, keyed both by file path and by running document
 * table cookie, and routes Visual Studio document events and router events to these windows. A
 * window show creates or reuses the window on the UI action queue, then initialises and opens it.
 * A hide closes the window and drops both keys. A change to the document moniker publishes a
 * rename event, which the window handles by calling back into RenameOpenDocument to re-key the
 * path map. The _isActive flag is set when content watching starts and cleared on
 * SystemDisabledEvent, and it decides whether windows initialised later start active.
 */
using System;
using System.Collections.Generic;
using nCrunch.Client.Synchronisation.SynchronisationEvents;
using nCrunch.Client.UI.RuntimeDataInspection;
using nCrunch.Client.UI.ContextualCommands.Commands;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Client;
using nCrunch.Client.Navigation;
using nCrunch.Core;
using nCrunch.Core.Events;
using nCrunch.Core.Threading;
using nCrunch.VSAddIn.UI;
using nCrunch.VSAddIn.UI.EnvironmentSpecific;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace nCrunch.VSAddIn.UI
{
	public class EditorWindowManager : IVsRunningDocTableEvents, IEditorWindowManager, IVsEditorWindowManager, IBugReportDataProvider, IAddInEditorWindowManager
	{
		/// <summary>
		/// The last window shown; hiding a window does not clear this.
		/// </summary>
		private IEditorWindow _activeWindow;
        private bool _isActive;
		private readonly IDictionary<FilePath, IEditorWindow> _windowsByDocumentFilePath = new Dictionary<FilePath, IEditorWindow>();
	    /// <summary>
	    /// Cookie map used to find a window on attribute change; renames re-key only the path map.
	    /// </summary>
	    private readonly IDictionary<uint, IEditorWindow> _windowsByDocCookie = new Dictionary<uint, IEditorWindow>();
		/// <summary>
		/// A single lock shared by the VS window callbacks and several lookups.
		/// </summary>
		private readonly object _windowLockHandle = new object();
		
		// ReSharper disable UnusedMember.Global
		public EditorWindowManager()
		// ReSharper restore UnusedMember.Global
		{
            // Registers itself under two interfaces, so later service lookups get this instance.
            ServiceLocator.Instance.AddInstance<IEditorWindowManager>(this);
			ServiceLocator.Instance.AddInstance<IAddInEditorWindowManager>(this);

            EventRouter.SubscribeTo<SystemDisabledEvent>(systemDisabled);
			EventRouter.SubscribeTo<DelayedJumpToDocumentLineEvent>(delayedJumpToDocumentLine);
			EventRouter.SubscribeTo<JumpToDocumentLineRequestedEvent>(jumpToDocumentLine);
		    EventRouter.SubscribeTo<RdiScopeFrameProvidedEvent>(scopeFrameProvided);
		    EventRouter.SubscribeTo<NavigateToRdiScopeInProgressEvent>(navigateToRdiScopeInProgressEvent);
	    }

		private void scopeFrameProvided(RdiScopeFrameProvidedEvent e)
		{
		    // Only frames meant for the user interface are republished, as a delayed event on the
		    // UI action queue.
		    if (e.PresentableFrame.ForUserInterface)
		    {
                QueuedActionHandler.QueueUIAction(()=>EventRouter.Publish(new DelayedRdiScopeFrameProvidedEvent(e.PresentableFrame)));
		    }
		}

        /// <summary>
        /// Republished unchanged as a delayed event on the UI action queue.
        /// </summary>
        private void navigateToRdiScopeInProgressEvent(NavigateToRdiScopeInProgressEvent e)
		{
            QueuedActionHandler.QueueUIAction(() => EventRouter.Publish(new DelayedNavigateToRdiScopeInProgressEvent(e.DocumentFilePath, e.ProgressActivityId, e.LineIndex)));
		}

		public Dictionary<FilePath,string> GetInitialOpenDocumentContentAndStartWatchingForChanges()
		{
            // Set before the loop, so windows initialised from now on also start active.
            _isActive = true;

			var windowContents = new Dictionary<FilePath,string>();

			// Activates each tracked window and collects its buffer text; windows that return null
			// content, whether closed or without a document, are left out.
			foreach (var window in _windowsByDocumentFilePath)
			{
                window.Value.Activate();

				var content = window.Value.GetWindowBufferContent();
				if (content != null)
					windowContents[window.Key] = content.Content;
			}

			return windowContents;
		}

        private void systemDisabled(SystemDisabledEvent e)
        {
            _isActive = false;

            _windowsByDocumentFilePath.Values.Do(w => w.Deactivate());
        }

        #region VS events

		#region IVsRunningDocTableEvents Members

		/// <summary>
		/// The running document table and solution callbacks that only return S_OK take no action;
		/// only attribute change, window show and window hide do work.
		/// </summary>
		public int OnAfterFirstDocumentLock(uint docCookie, uint dwRDTLockType, uint dwReadLocksRemaining, uint dwEditLocksRemaining)
		{
			return VSConstants.S_OK;
		}

		public int OnBeforeLastDocumentUnlock(uint docCookie, uint dwRDTLockType, uint dwReadLocksRemaining, uint dwEditLocksRemaining)
		{
			return VSConstants.S_OK;
		}

		public int OnAfterSave(uint docCookie)
		{
			return VSConstants.S_OK;
		}

		public int OnAfterAttributeChange(uint docCookie, uint grfAttribs)
		{
			doWithLockAndExceptionHandling(() =>
			{
                // The MkDocument bit means the document's path changed. The window is found by
                // cookie because its path key is still the old name, and the event is published
                // under that old path, which the window subscribed to.
                if ((grfAttribs & (uint)__VSRDTATTRIB.RDTA_MkDocument) != 0)
                {
					var window = _windowsByDocCookie.TryGet(docCookie);
                    if (window == null)
						return;

                    Logger.LogLine("VS reports document window renamed from name: " + window.DocumentFilePath);
					EventRouter.Publish(new DteDocumentRenamedEvent(window.DocumentFilePath));
                }
			});

			return VSConstants.S_OK;
		}

		public int OnBeforeDocumentWindowShow(uint docCookie, int fFirstShow, IVsWindowFrame pFrame)
		{
			doWithLockAndExceptionHandling(() =>
			{
                var frame = new VSWindowFrame(pFrame);
                
				// Only frames with a text view that are code windows are tracked.
				if (frame.TextView != null && frame.IsCodeWindow)
				{
				    QueuedActionHandler.QueueUIAction(()=>
				    {
				        IEditorWindow editorWindow = null;

				        // A fFirstShow of 0 means the document is shown again: an existing window
				        // for the path is reused without Initialise or OnOpen, and only becomes
				        // the active window.
				        if (fFirstShow == 0)
				        {
                            editorWindow = _windowsByDocumentFilePath.TryGet(frame.DocumentFilePath);
				        }

                        if (editorWindow == null)
				        {
                            Logger.LogLine("VS reports Document window opened: " + frame.DocumentFilePath);
                            // On a first show, or when no window is known, an existing entry is
                            // still reused. Initialise is then a no-op if it already ran, and
                            // OnOpen only acts if the window is closed.
                            if (!_windowsByDocumentFilePath.TryGetValue(frame.DocumentFilePath, out editorWindow))
				            {
				                editorWindow = createEditorWindow(docCookie, frame);
				            }

				            editorWindow.Initialise(frame, _isActive);
				            editorWindow.OnOpen();
                        }

                        _activeWindow = editorWindow;

				    });    
                }
			});

			return VSConstants.S_OK;
		}

	    /// <summary>
	    /// Resolves a new IEditorWindow from the service locator and stores it under both keys,
	    /// overwriting any earlier entry for the same path or cookie.
	    /// </summary>
	    private IEditorWindow createEditorWindow(uint docCookie, VSWindowFrame frame)
	    {
	        var editorWindow = ServiceLocator.Get<IEditorWindow>();
            
            _windowsByDocumentFilePath[frame.DocumentFilePath] = editorWindow;
	        _windowsByDocCookie[docCookie] = editorWindow;

	        return editorWindow;
	    }

	    public int OnAfterDocumentWindowHide(uint docCookie, IVsWindowFrame pFrame)
		{
			doWithLockAndExceptionHandling(() =>
			{
                var frame = new VSWindowFrame(pFrame);
                
				if (frame.IsCodeWindow)
				{
				    Logger.LogLine("VS reports Document window closed: "+frame.DocumentFilePath);
                    
					var editorWindow = getEditorWindowByDocumentFilePath(frame.DocumentFilePath);
                    if(editorWindow != null)
					{
					    // The window is closed before both keys are removed; the cookie comes from
					    // this hide callback.
					    editorWindow.OnClose();
                        _windowsByDocumentFilePath.Remove(frame.DocumentFilePath);
					    _windowsByDocCookie.Remove(docCookie);
					}
				}
			});

			return VSConstants.S_OK;
		}

		public int OnAfterOpenProject(IVsHierarchy pHierarchy, int fAdded)
		{
			return VSConstants.S_OK;
		}

		public int OnQueryCloseProject(IVsHierarchy pHierarchy, int fRemoving, ref int pfCancel)
		{
			return VSConstants.S_OK;
		}

		public int OnBeforeCloseProject(IVsHierarchy pHierarchy, int fRemoved)
		{
			return VSConstants.S_OK;
		}

		public int OnAfterLoadProject(IVsHierarchy pStubHierarchy, IVsHierarchy pRealHierarchy)
		{
			return VSConstants.S_OK;
		}

		public int OnQueryUnloadProject(IVsHierarchy pRealHierarchy, ref int pfCancel)
		{
			return VSConstants.S_OK;
		}

		public int OnBeforeUnloadProject(IVsHierarchy pRealHierarchy, IVsHierarchy pStubHierarchy)
		{
			return VSConstants.S_OK;
		}

		public int OnAfterOpenSolution(object pUnkReserved, int fNewSolution)
		{
			return VSConstants.S_OK;
		}

		public int OnQueryCloseSolution(object pUnkReserved, ref int pfCancel)
		{
			return VSConstants.S_OK;
		}

		public int OnBeforeCloseSolution(object pUnkReserved)
		{
			return VSConstants.S_OK;
		}

		public int OnAfterCloseSolution(object pUnkReserved)
		{
			return VSConstants.S_OK;
		}

		#endregion

		#endregion

		#region IEditorWindowManager Members

        /// <summary>
        /// Returns null when no window is tracked for the path.
        /// </summary>
        public string GetDocumentWindowContent(FilePath documentFileName)
        {
            string documentContent = null;

			doWithLockAndExceptionHandling(() =>
			{
				var existingWindow = getEditorWindowByDocumentFilePath(documentFileName);
				if (existingWindow != null)
                    documentContent = existingWindow.GetWindowBufferContent().Content;
			});

            return documentContent;
        }

		private void jumpToDocumentLine(JumpToDocumentLineRequestedEvent eventData)
		{
			doWithLockAndExceptionHandling(() =>
			{
				// Opening the document first lets its window show happen; the line jump is then
				// sent as a separate event.
				ServiceLocator.Get<IAutomationIntegratorShared>().JumpToDocument(eventData.DocumentFilePath);
				
				// Note: Opening the document can cause other events to be pushed before this one.

				EventRouter.Publish(new DelayedJumpToDocumentLineEvent(eventData.DocumentFilePath, eventData.LineNumber, eventData.ColumnNumber));
			});
		}

		/// <summary>
		/// Runs without the lock. If the window is still closed, JumpTo stores the position for
		/// OnOpen to replay.
		/// </summary>
		private void delayedJumpToDocumentLine(DelayedJumpToDocumentLineEvent eventData)
		{
			var window = getEditorWindowByDocumentFilePath(eventData.DocumentFilePath);
			if (window != null)
				window.JumpTo(eventData.LineNumber, eventData.ColumnNumber);
		}

        /// <summary>
        /// False when the path is untracked or its window is closed.
        /// </summary>
        public bool CheckIfDocumentIsOpen(FilePath documentFileName)
		{
			bool result = false;

			doWithLockAndExceptionHandling(() =>
			{
				var existingWindow = getEditorWindowByDocumentFilePath(documentFileName);
				if (existingWindow != null)
					result = !existingWindow.IsClosed;
			});

			return result;
		}

        public void RenameOpenDocument(FilePath originalDocumentFileName, FilePath newDocumentFileName)
        {
            doWithLockAndExceptionHandling(() =>
            {
                // The indexer throws if the old path is not tracked; that exception is logged by
                // the wrapper and the map is left unchanged.
                var window = _windowsByDocumentFilePath[originalDocumentFileName];

                _windowsByDocumentFilePath.Remove(originalDocumentFileName);
                _windowsByDocumentFilePath.Add(newDocumentFileName, window);

                Logger.LogLine("Document {0} has been renamed to {1}", originalDocumentFileName, newDocumentFileName);
            });
        }

	    public IEditorWindow ActiveWindow
        {
            get { return _activeWindow; }
        }

        public DocumentPosition GetCurrentDocumentPosition()
        {
            // Null when there is no active window or it has been closed.
            if (_activeWindow == null || _activeWindow.IsClosed)
                return null;

            return _activeWindow.GetCursorPosition();
        }

        public void ActiveWindowExecuteCommandWithNearestMarker(Type commandType)
        {
            ActiveWindow.ExecuteCommandWithNearestMarker(commandType);
        }

		private IEditorWindow getEditorWindowByDocumentFilePath(FilePath documentFileName)
		{
			IEditorWindow windowToUse;
			if (_windowsByDocumentFilePath.TryGetValue(documentFileName, out windowToUse))
				return windowToUse;
			return null;
		}

		#endregion

		#region Exception/Lock handling functions

		/// <summary>
		/// Logs exceptions instead of letting them leave VS callbacks and event handlers.
		/// </summary>
		private static void doWithExceptionHandling(Action action)
		{
			try
			{
                action.Invoke();
			}
			catch (Exception exception)
			{
				ServiceLocator.Get<IErrorHandler>().LogException(exception);
			}
		}

		private void doWithLockAndExceptionHandling(Action action)
		{
			lock (_windowLockHandle)
				doWithExceptionHandling(action);
		}

		#endregion 

        #region IBugReportDataProvider Members

        /// <summary>
        /// One entry listing the tracked document paths, one per line.
        /// </summary>
        public IDictionary<string, string> GetBugReportEntries()
        {
            return new Dictionary<string, string>
                       {{"OpenEditorWindows", _windowsByDocumentFilePath.Keys.JoinAsStrings(Environment.NewLine)}};
        }

        #endregion

		/// <summary>
		/// Private, so only this class can publish it; its summary is the document path.
		/// </summary>
		private class DelayedJumpToDocumentLineEvent : RoutedEvent
		{
			public DelayedJumpToDocumentLineEvent(FilePath documentFilePath, int lineNumber, int columnNumber)
			{
				DocumentFilePath = documentFilePath;
				LineNumber = lineNumber;
				ColumnNumber = columnNumber;
			}

			public int LineNumber { get; private set; }

			public int ColumnNumber { get; private set; }

			public FilePath DocumentFilePath { get; private set; }

			protected override string GetEventSummary()
			{
				return DocumentFilePath.ToString();
			}
		}
	}
}

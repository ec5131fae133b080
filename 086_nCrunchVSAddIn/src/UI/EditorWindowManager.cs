/*
 * Listens to Visual Studio running document table events to keep an IEditorWindow for each shown
 * document, indexed both by file path and by document cookie. It answers queries about open
 * documents, their buffer content and the cursor position. A window is created on its first show.
 * Whether it tracks edits depends on a flag that
 * GetInitialOpenDocumentContentAndStartWatchingForChanges turns on and a SystemDisabledEvent turns
 * off. The active window is set when a tracked window is shown and cleared when any window is
 * hidden. Many methods run their work through ExecuteOnMainThread, which serialises it under one
 * lock and logs any exception instead of letting it reach the caller.
 */
using System;
using System.Collections.Generic;
using nCrunch.Client.Navigation;
using nCrunch.Client.UI.ContextualCommands.Commands;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Core;
using nCrunch.Core.Events;
using nCrunch.VSAddIn.UI.EnvironmentSpecific;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace nCrunch.VSAddIn.UI
{
	public class EditorWindowManager : IVsRunningDocTableEvents, IEditorWindowManager, IVsEditorWindowManager, IBugReportDataProvider
	{
		/// <summary>
		/// Updated by a show only while tracking is on; null after a hide, or when a shown document
		/// has no editor window.
		/// </summary>
		private IEditorWindow _activeWindow;
		/// <summary>
		/// The path index serves queries and jump requests, while the cookie index serves document
		/// table callbacks, which pass a cookie.
		/// </summary>
		private readonly IDictionary<FilePath, IEditorWindow> _openDocumentWindows = new Dictionary<FilePath, IEditorWindow>();
		private readonly IDictionary<uint, IEditorWindow> _windowsByDocumentCookie = new Dictionary<uint, IEditorWindow>();
		/// <summary>
		/// When false, new windows are initialised without tracking, and shows neither enable
		/// tracking nor change the active window.
		/// </summary>
		private bool _trackWindowContent;
		private readonly object _windowsByDocumentCookieLockHandle = new object();

		public EditorWindowManager()
		{
			// Registering itself lets other components resolve this instance as
			// IEditorWindowManager as soon as it is constructed.
			ServiceLocator.Instance.AddInstance<IEditorWindowManager>(this);
			
			EventRouter.SubscribeTo<SystemDisabledEvent>(HandleSystemDisabledEvent);
			EventRouter.SubscribeTo<JumpToDocumentRequestedEvent>(HandleJumpToDocumentLineRequestedEvent);
			// Both jump events go to overloads of the same handler name, and the event type picks
			// the overload.
			EventRouter.SubscribeTo<JumpToDocumentLineRequestedEvent>(HandleJumpToDocumentLineRequestedEvent);
		}

		public Dictionary<FilePath, string> GetInitialOpenDocumentContentAndStartWatchingForChanges()
		{
			// The flag is set before any content is read, so windows shown from now on start
			// tracking. Each window's Activate is called before its buffer is read, and windows
			// returning null content are left out of the result.
			_trackWindowContent = true;

			var windows = new Dictionary<FilePath, string>();
			foreach (var window in _openDocumentWindows)
			{
				window.Value.Activate();
				var content = window.Value.GetWindowBufferContent();
				if (content != null)
					windows[window.Key] = content;
			}

			return windows;
		}

		private void HandleSystemDisabledEvent(SystemDisabledEvent obj)
		{
			// If the user turns the engine off then stop tracking changes to the window.
			_trackWindowContent = false;
			// Every known window stops tracking, not only the visible ones; a window enables
			// tracking again only when it is shown after the flag is back on.
			_openDocumentWindows.Values.Do(d => d.StopTracking());
		}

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
			ExecuteOnMainThread(() =>
			                    {
			                    	// Only a reload of the document data is logged; any other
			                    	// attribute change is ignored.
			                    	if ((grfAttribs & (uint)__VSRDTATTRIB.RDTA_DocDataReloaded) == 0)
										return;

			                    	ServiceLocator.Instance.Resolve<IServiceLogger>().Log("Window Manager: Window document reloaded: {0}", docCookie);
			                    });
			            
			return VSConstants.S_OK;
		}

		public int OnBeforeDocumentWindowShow(uint docCookie, int fFirstShow, IVsWindowFrame pFrame)
		{
			ExecuteOnMainThread(() =>
			{
				// Frames that are not a VSWindowFrame, or that have no file path, are ignored, so
				// no editor window is created for them.
				var window = pFrame as VSWindowFrame;
				if (window == null)
					return;

				if (window.DocumentFilePath == null)
					return;

				IEditorWindow editorWindow = null;
				// A non-zero fFirstShow marks the first show of this frame, which is the only
				// point where an editor window is created and registered.
				if (fFirstShow != 0)
				{
					ServiceLocator.Instance.Resolve<IServiceLogger>().Log("Window Manager: First show of window: {0}", window.DocumentFilePath);
					editorWindow = CreateEditorWindow(docCookie, window);
				}

				if (_trackWindowContent)
				{
					// On later shows, the window created earlier is found by its cookie.
					if (editorWindow == null)
						_windowsByDocumentCookie.TryGetValue(docCookie, out editorWindow);

					if (editorWindow != null)
					{
						editorWindow.EnableTracking();
						_activeWindow = editorWindow;
					}
					else
					{
						_activeWindow = null;
					}
				}
			});

			return VSConstants.S_OK;
		}

		private IEditorWindow CreateEditorWindow(uint docCookie, VSWindowFrame window)
		{
			var editorWindow = ServiceLocator.Get<IEditorWindow>();
			editorWindow.Initialise(window, _trackWindowContent);
			editorWindow.OnOpen();
			// Both indexes are overwritten, so a second first show for the same path or cookie
			// replaces the earlier window in that index.
			_openDocumentWindows[window.DocumentFilePath] = editorWindow;
			_windowsByDocumentCookie[docCookie] = editorWindow;
			return editorWindow;
		}

		public int OnAfterDocumentWindowHide(uint docCookie, IVsWindowFrame pFrame)
		{
			ExecuteOnMainThread(() =>
			{
				var documentFilePath = (pFrame as VSWindowFrame)?.DocumentFilePath;
				if (documentFilePath == null)
					return;

				ServiceLocator.Instance.Resolve<IServiceLogger>().Log("Window Manager: Hide window: {0}", documentFilePath);
				// The active window is cleared even when no window is known for this cookie.
				_windowsByDocumentCookie.TryGetValue(docCookie, out var editorWindow);
				if (editorWindow != null)
					editorWindow.StopTracking();

				_activeWindow = null;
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

		public string GetDocumentWindowContent(FilePath documentFileName)
		{
			string content = null;
			ExecuteOnMainThread(() =>
			{
				var editorWindow = GetEditorWindowFor(documentFileName);
				if (editorWindow != null)
				{
					// The result is null for a closed window, for a path with no window, or when
					// the action threw.
					if (editorWindow.IsClosed)
						return;
					
					content = editorWindow.GetWindowBufferContent();
				}
			});

			return content;
		}

		private void HandleJumpToDocumentLineRequestedEvent(JumpToDocumentLineRequestedEvent request)
		{
			ExecuteOnMainThread(() =>
			{
				var window = GetEditorWindowFor(FilePath.FromString(request.PathToFile));
				if (window != null)
					window.JumpTo(request.Line, request.Column);
			});
		}

		private void HandleJumpToDocumentLineRequestedEvent(JumpToDocumentRequestedEvent request)
		{
			var window = GetEditorWindowFor(request.DocumentPath);
			// Does nothing when no window is registered for the path.
			window?.JumpTo(request.Line, request.Column);
		}

		public bool CheckIfDocumentIsOpen(FilePath documentFileName)
		{
			var isOpen = false;
			ExecuteOnMainThread(() =>
			{
				var editorWindow = GetEditorWindowFor(documentFileName);
				if (editorWindow != null)
					isOpen = !editorWindow.IsClosed;
			});
			return isOpen;
		}

		public void RenameOpenDocument(FilePath originalDocumentFileName, FilePath newDocumentFileName)
		{
			ExecuteOnMainThread(() =>
			{
				// An unknown original name makes the indexer throw; ExecuteSafely logs the
				// exception and the dictionary is left unchanged.
				var editorWindow = _openDocumentWindows[originalDocumentFileName];
				_openDocumentWindows.Remove(originalDocumentFileName);
				_openDocumentWindows.Add(newDocumentFileName, editorWindow);
				Logger.LogLine("Document [{0}] renamed to [{1}]", originalDocumentFileName, newDocumentFileName);
			});
		}

		public IEditorWindow ActiveWindow => _activeWindow;

		public DocumentPosition GetCurrentDocumentPosition()
		{
			// Returns null when there is no active window or when it has been closed.
			if (_activeWindow == null || _activeWindow.IsClosed)
				return null;
			return _activeWindow.GetCursorPosition();
		}

		private IEditorWindow GetEditorWindowFor(FilePath documentPath)
		{
			if (_openDocumentWindows.TryGetValue(documentPath, out var result))
				return result;
			return null;
		}

		/// <summary>
		/// Exceptions are logged under ErrorCategory.Unknown and swallowed. Document table
		/// callbacks still return S_OK, and query methods fall back to their default result.
		/// </summary>
		private static void ExecuteSafely(Action action)
		{
			try
			{
				action();
			}
			catch (Exception ex)
			{
				ServiceLocator.Get<IErrorHandler>().LogException(ex, ErrorCategory.Unknown);
				return;
			}
		}

		private void ExecuteOnMainThread(Action action)
		{
			// The lock is held for the whole action, so callbacks and queries that go through here
			// never interleave with one another.
			lock (_windowsByDocumentCookieLockHandle)
				ExecuteSafely(action);
		}

		public IDictionary<string, string> GetBugReportEntries()
		{
			var result = new Dictionary<string, string>();
			// A single entry lists every open document path, one per line.
			result.Add("Open Documents", _openDocumentWindows.Keys.JoinAsStrings(Environment.NewLine));
			return result;
		}

		/// <summary>
		/// Jump request that carries a FilePath directly; its event summary is the path's text.
		/// </summary>
		private sealed class JumpToDocumentRequestedEvent : RoutedEvent
		{
			public JumpToDocumentRequestedEvent(FilePath documentPath, int line, int column)
			{
				DocumentPath = documentPath;
				Line = line;
				Column = column;
			}

			public int Line { get; private set; }

			public int Column { get; private set; }

			public FilePath DocumentPath { get; private set; }

			protected override string GetEventSummary()
			{
				return DocumentPath.ToString();
			}
		}
	}
}

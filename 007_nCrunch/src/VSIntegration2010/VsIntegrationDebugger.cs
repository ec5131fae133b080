/*
 * Drives the Visual Studio debugger through two interfaces: the DTE automation Debugger for
 * breakpoints and detaching, and the shell IVsDebugger2 service for attaching. Temporary
 * breakpoints set here are recorded, and detaching from a process schedules their removal about a
 * second later on the UI queue. Both debugger objects are fetched on first use and cached.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using nCrunch.Common.IO;
using nCrunch.VSAddIn;
using nCrunch.Common;
using nCrunch.Core.Threading;

namespace nCrunch.VSIntegration2010
{
	public class VsIntegrationDebugger : IVsIntegrationDebugger
	{
		public VsIntegrationDebugger(EnvDTE80.DTE2 vsDte)
		{
			_vsDte = vsDte;
		}

		private class TemporaryBreakpoint
		{
			public TemporaryBreakpoint(EnvDTE.Breakpoint vsBreakpoint, FilePath file, int lineNumber)
			{
				VsBreakpoint = vsBreakpoint;
				File = file;
				LineNumber = lineNumber;
			}

			public EnvDTE.Breakpoint VsBreakpoint { get; private set; }
			public FilePath File { get; private set; }
			public int LineNumber { get; private set; }
		}

		public void SetTemporaryBreakpoint(FilePath documentFilePath, int lineNumber)
		{
			// An existing breakpoint at the same path string and line is left alone and not
			// recorded, so later cleanup doesn't treat it as temporary.
			if (containsBreakpoint(documentFilePath, lineNumber))
				return;

			var newBreakpoint = AutomationDebuggerService.Breakpoints.Add("", documentFilePath.AbsolutePath, lineNumber);
			// Breakpoints.Add returns a collection; its first item, index 1 since DTE collections
			// start at 1, is kept for later deletion.
			var tempBreakpoint = new TemporaryBreakpoint(newBreakpoint.Item(1), documentFilePath, lineNumber);

			_temporaryBreakpoints.Add(tempBreakpoint);
		}

		private readonly IList<TemporaryBreakpoint> _temporaryBreakpoints = new List<TemporaryBreakpoint>();

		private bool containsBreakpoint(FilePath documentFilePath, int lineNumber)
		{
			var containsBreakpoint = false;
			for (var i = 1; i <= AutomationDebuggerService.Breakpoints.Count; i++)
			{
				if (AutomationDebuggerService.Breakpoints.Item(i).File == documentFilePath.AbsolutePath && AutomationDebuggerService.Breakpoints.Item(i).FileLine == lineNumber)
				{
					containsBreakpoint = true;
					break;
				}
			}
			return containsBreakpoint;
		}

		public void AttachToProcess(int processId, Guid? debugEngine)
		{
			var debugTargetInfo = new VsDebugTargetInfo2
			{
				cbSize = (uint) Marshal.SizeOf(typeof (VsDebugTargetInfo2)),
				dlo = 0,
				LaunchFlags = (uint) (__VSDBGLAUNCHFLAGS.DBGLAUNCH_StopDebuggingOnEnd | __VSDBGLAUNCHFLAGS.DBGLAUNCH_Silent),
				dwProcessId = (uint) processId,
				dwDebugEngineCount = 1,
				bstrExe = "",
				bstrOptions = "",
			};

			// Utilize debugging engine when provided, this is the GUID for .NET code
			var debugEngineHandle = Marshal.AllocCoTaskMem(Marshal.SizeOf(debugEngine ?? VSConstants.CLSID_ComPlusOnlyDebugEngine));
			// The engine GUID is copied into task memory as a one-element array, matching
			// dwDebugEngineCount of 1.
			Marshal.StructureToPtr(debugEngine ?? VSConstants.CLSID_ComPlusOnlyDebugEngine, debugEngineHandle, false);
			debugTargetInfo.pDebugEngines = debugEngineHandle;

			var targetInfoBuffer = Marshal.AllocCoTaskMem((int) debugTargetInfo.cbSize);
			Marshal.StructureToPtr(debugTargetInfo, targetInfoBuffer, false);

			// Launches one target; any result other than S_OK becomes an exception.
			var result = DebuggerService.LaunchDebugTargets2(1, targetInfoBuffer);
			if (result != VSConstants.S_OK)
				throw new Exception("Unable to attach the debugger - the underlying service call returned a non-zero response");
		}

		public void DetachFromProcess(int processId)
		{
			for (var i = 1; i <= AutomationDebuggerService.DebuggedProcesses.Count; i++)
			{
				var debuggedProcess = AutomationDebuggerService.DebuggedProcesses.Item(i);
				if (debuggedProcess.ProcessID == processId)
				{
					try
					{
						debuggedProcess.Detach(true);
					}
					catch
					{
						// A failed detach moves on to later entries; the first successful one ends
						// the search.
						continue;
					}

					break;
				}
			}
			// Runs whether or not a matching process was found.
			deleteTemporaryBreakpoints();
		}

		private void deleteTemporaryBreakpoints()
		{
			// The one-second delay and the UI action queue let cleanup run after the detach call
			// has returned.
			ServiceLocator.Get<ITimerFactory>().InvokeTimedAction(TimeSpan.FromSeconds(1), () => QueuedActionHandler.QueueUIAction(() =>
			{
				if (_temporaryBreakpoints.Count > 0)
				{
					foreach (var breakpoint in _temporaryBreakpoints)
					{
						try
						{
							// Deletes only when some breakpoint still sits at the recorded file
							// and line, and ignores failures so one bad entry doesn't stop the
							// rest; the list is emptied either way.
							if (containsBreakpoint(breakpoint.File, breakpoint.LineNumber))
								breakpoint.VsBreakpoint.Delete();
						}
						catch
						{
						}
					}

					_temporaryBreakpoints.Clear();
				}
			}));
		}

		private IVsDebugger2 DebuggerService
		{
			get
			{
				if (_debuggerService == null)
					_debuggerService = (IVsDebugger2) ServiceLocator.Get<IVsPackageServiceProvider>().GetServiceLocal(typeof (SVsShellDebugger));
				return _debuggerService;
			}
		}

		private EnvDTE.Debugger AutomationDebuggerService
		{
			get
			{
				if (_automationDebuggerService == null)
					_automationDebuggerService = _vsDte.Debugger;
				return _automationDebuggerService;
			}
		}

		private IVsDebugger2 _debuggerService;
		private EnvDTE.Debugger _automationDebuggerService;
		private readonly EnvDTE80.DTE2 _vsDte;
	}
}

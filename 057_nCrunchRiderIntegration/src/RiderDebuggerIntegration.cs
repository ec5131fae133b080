/*
 * Adapts debugger requests for Rider. Attach and detach requests arrive as event router events
 * and, like temporary breakpoints, go straight to the IVsIntegrationDebugger taken from the
 * service locator at construction.
 */
using System;
using nCrunch.Client;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common;
using nCrunch.Core;
using nCrunch.VSAddIn;

namespace nCrunch.RiderIntegration
{
	public class RiderDebuggerIntegration : IDebugger
	{
		private readonly IVsIntegrationDebugger _vsIntegrationDebugger;
		
		public RiderDebuggerIntegration()
		{
			EventRouter.SubscribeTo<DebuggerAttachRequestedEvent>(e => attachToProcess(e.ProcessId, e.DebugEngine));
			EventRouter.SubscribeTo<DebuggerDetachRequestedEvent>(e => detachFromProcess(e.ProcessId));

			_vsIntegrationDebugger = ServiceLocator.Get<IVsIntegrationDebugger>();
		}

		public void SetTemporaryBreakpoint(FilePath documentFilePath, int lineNumber)
		{
			_vsIntegrationDebugger.SetTemporaryBreakpoint(documentFilePath, lineNumber);
		}
		
		/// <summary>
		/// A null debugEngine is passed through unchanged.
		/// </summary>
		private void attachToProcess(int processId, Guid? debugEngine)
		{
			_vsIntegrationDebugger.AttachToProcess(processId, debugEngine);
		}

		private void detachFromProcess(int processId)
		{
			_vsIntegrationDebugger.DetachFromProcess(processId);
		}
	}
}

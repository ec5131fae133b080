/*
 * Passes debugger requests to the IVsIntegrationDebugger service: attach and detach requests
 * arrive as events subscribed to in the constructor, and temporary breakpoints are forwarded
 * directly. Every attach publishes DebuggerAttachCompletedEvent afterwards, even when the attach
 * fails.
 */
using System;
using nCrunch.Client;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Core;

namespace nCrunch.VSAddIn
{
    public class VsDebugger : IDebugger
    {
        private readonly IVsIntegrationDebugger _vsIntegrationDebugger;

        public VsDebugger()
        {
            EventRouter.SubscribeTo<DebuggerAttachRequestedEvent>(OnDebuggerAttachRequested);
            EventRouter.SubscribeTo<DebuggerDetachRequestedEvent>(OnDebuggerDetachRequested);

            // Resolved once at construction and used for every later call.
            _vsIntegrationDebugger = ServiceLocator.Get<IVsIntegrationDebugger>();
        }

        public void SetTemporaryBreakpoint(FilePath documentFilePath, int lineNumber)
        {
            _vsIntegrationDebugger.SetTemporaryBreakpoint(documentFilePath, lineNumber);
        }

        private void AttachToProcess(int processId, Guid? debugEngine)
        {
            try
            {
                _vsIntegrationDebugger.AttachToProcess(processId, debugEngine);
            }
            catch
            {
                ServiceLocator.Get<IErrorHandler>().LogError("Unable to attach the debugger to the process");
            }

            EventRouter.Publish(new DebuggerAttachCompletedEvent(processId));
        }

        /// <summary>
        /// Unlike attach, detach does not catch exceptions and publishes no completion event.
        /// </summary>
        private void DetachFromProcess(int processId)
        {
            _vsIntegrationDebugger.DetachFromProcess(processId);
        }

        private void OnDebuggerAttachRequested(DebuggerAttachRequestedEvent e)
        {
            AttachToProcess(e.ProcessId, e.DebugEngine);
        }

        private void OnDebuggerDetachRequested(DebuggerDetachRequestedEvent e)
        {
            DetachFromProcess(e.ProcessId);
        }
    }
}

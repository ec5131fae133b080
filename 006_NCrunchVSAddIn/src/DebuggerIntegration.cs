/*
 * Carries debugger attach and detach requests, published on the event router, to the
 * IVsIntegrationDebugger service and handles them on the UI subscription thread. Temporary
 * breakpoint requests are forwarded directly. A failed attach is logged rather than thrown.
 */
using System;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Client;
using nCrunch.Core;

namespace nCrunch.VSAddIn
{
    public class DebuggerIntegration : IDebugger
    {
        private readonly IVsIntegrationDebugger _vsIntegrationDebugger;

        public DebuggerIntegration()
        {
            EventRouter.SubscribeTo<DebuggerAttachRequestedEvent>(e => attachToProcess(e.ProcessId, e.DebugEngine), EventSubscriptionThread.UI);
            EventRouter.SubscribeTo<DebuggerDetachRequestedEvent>(e => detachFromProcess(e.ProcessId), EventSubscriptionThread.UI);
            _vsIntegrationDebugger = ServiceLocator.Get<IVsIntegrationDebugger>();
        }

        public void SetTemporaryBreakpoint(FilePath documentFilePath, int lineNumber)
        {
            _vsIntegrationDebugger.SetTemporaryBreakpoint(documentFilePath, lineNumber);
        }

        /// <summary>
        /// debugEngine may be null and is passed through unchanged.
        /// </summary>
        private void attachToProcess(int processId, Guid? debugEngine)
        {
            try
            {
                _vsIntegrationDebugger.AttachToProcess(processId, debugEngine);
            }
            catch
            {
                ServiceLocator.Get<IErrorHandler>().LogError("Unable to attach the debugger - the underlying service call returned a non-zero response");
            }

            // Published whether or not the attach succeeded, so anything waiting on this process
            // is released even after a failure.
            EventRouter.Publish(new DebuggerAttachCompletedEvent(processId));
        }

        private void detachFromProcess(int processId)
        {
            _vsIntegrationDebugger.DetachFromProcess(processId);
        }
    }
}

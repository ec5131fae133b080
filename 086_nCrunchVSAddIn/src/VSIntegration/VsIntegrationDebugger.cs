/*
 * Routes debugger attach and detach requests, which arrive as events, to the Visual Studio
 * debugging service, and passes temporary breakpoint requests straight through. A failed attach is
 * logged instead of thrown. A completion event carrying the process id follows every attach
 * request, whether or not the attach succeeded.
 */
using nCrunch.Client;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Core;

namespace nCrunch.VSAddIn.VSIntegration
{
    internal sealed class VsIntegrationDebugger : IDebugger
    {
        private readonly IVsIntegrationDebugger _vsIntegrationDebugger;

        public VsIntegrationDebugger()
        {
            EventRouter.SubscribeTo<DebuggerAttachRequestedEvent>(DoAttach);
            EventRouter.SubscribeTo<DebuggerDetachRequestedEvent>(DoDetach);
            _vsIntegrationDebugger = ServiceLocator.Get<IVsIntegrationDebugger>();
        }

        public void SetTemporaryBreakpoint(FilePath file, int lineIndex)
        {
            _vsIntegrationDebugger.SetTemporaryBreakpoint(file, lineIndex);
        }

        private void DoAttach(int processId, System.Guid? debugEngine)
        {
            try
            {
                _vsIntegrationDebugger.AttachToProcess(processId, debugEngine);
            }
            catch
            {
                ServiceLocator.Get<IErrorHandler>().LogError("Attach to process failed");
            }

            // Published outside the try block so that listeners waiting on this process hear back
            // even after a failed attach.
            EventRouter.Publish(new DebuggerAttachCompletedEvent(processId));
        }

        private void DoDetach(int processId)
        {
            // Unlike attach, any exception from detaching is not caught here.
            _vsIntegrationDebugger.DetachFromProcess(processId);
        }

        private void DoAttach(DebuggerAttachRequestedEvent e) => DoAttach(e.ProcessId, e.DebugEngine);

        private void DoDetach(DebuggerDetachRequestedEvent e) => DoDetach(e.ProcessId);
    }
}

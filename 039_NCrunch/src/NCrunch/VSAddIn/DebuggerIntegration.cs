/*
 * Bridges debugger requests from the event router to the IVsIntegrationDebugger service. Attach
 * and detach requests arrive as events handled on the worker thread, breakpoints come by direct
 * call, and each attach attempt ends by publishing a completion event.
 */
using System;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core;
using nCrunch.Client;
using nCrunch.Common.IO;

namespace nCrunch.VSAddIn
 {
     public class DebuggerIntegration : IDebugger
     {
         private readonly IVsIntegrationDebugger _vsIntegrationDebugger;

         public DebuggerIntegration()
         {
             EventRouter.SubscribeTo<DebuggerAttachRequestedEvent>(e => attachToProcess(e.ProcessId, e.DebugEngine), EventSubscriptionThread.Worker);
             EventRouter.SubscribeTo<DebuggerDetachRequestedEvent>(e => detachFromProcess(e.ProcessId), EventSubscriptionThread.Worker);

             _vsIntegrationDebugger = ServiceLocator.Get<IVsIntegrationDebugger>();
         }

         public void SetTemporaryBreakpoint(FilePath documentFilePath, int lineNumber)
         {
             _vsIntegrationDebugger.SetTemporaryBreakpoint(documentFilePath, lineNumber);
         }

         private void attachToProcess(int processId, Guid? debugEngine)
         {
             // A failed attach is logged rather than thrown, and DebuggerAttachCompletedEvent is
             // still published afterwards. A completion event therefore follows every attach
             // request, whether or not it succeeded.
             try
             {
                 _vsIntegrationDebugger.AttachToProcess(processId, debugEngine);
             }
             catch (Exception)
             {
                 ServiceLocator.Get<IErrorHandler>().LogError("Unable to attach the debugger - the underlying service call returned a non-zero response");
             }
            
             EventRouter.Publish(new DebuggerAttachCompletedEvent(processId));
         }

         private void detachFromProcess(int processId)
         {
             _vsIntegrationDebugger.DetachFromProcess(processId);
         }
     }
 }

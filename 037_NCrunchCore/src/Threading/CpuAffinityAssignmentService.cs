/*
 * Listens on a named multiprocess data pipe for CPU affinity requests and applies them through the
 * CpuAffinityController. startService opens the pipe and starts a watcher thread.
 * SystemEnabledEvent starts the service again, and SystemDisabledEvent disposes it. _isRunning
 * prevents a second start and stops the watcher loop.
 */
using System;
using System.Diagnostics;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Common.Threading;
using nCrunch.Core.Events;
using nCrunch.TestRuntime.DotNetCore;

namespace nCrunch.Core.Threading
{
    public class CpuAffinityAssignmentService : IDisposable
    {
        private MultiprocessDataPipe _dataPipe;
        private volatile bool _isRunning;
        private readonly CpuAffinityController _affinityController;

        public CpuAffinityAssignmentService(CpuAffinityController affinityController)
        {
            _affinityController = affinityController;
            startService();

            EventRouter.SubscribeTo<SystemEnabledEvent>(_ => startService());
            EventRouter.SubscribeTo<SystemDisabledEvent>(_ => Dispose());
        }

        private void startService()
        {
            // Returning here keeps a second start from opening another pipe and watcher thread
            // while one is already running.
            if (_isRunning)
                return;

            _isRunning = true;
            _dataPipe = new MultiprocessDataPipe(CpuAffinityController.GetAffinityDataPipeName(), 4096, false);

            var threadFactory = ServiceLocator.Get<IThreadFactory>();
            threadFactory.CreateThread(watchForAffinityAssignmentRequests, nameof(CpuAffinityAssignmentService));
        }

        private void watchForAffinityAssignmentRequests()
        {
            while (_isRunning)
            {
                // A null read carries no message, and the loop goes back to check _isRunning.
                var messageBytes = _dataPipe.Read();
                if (messageBytes != null)
                {
                    var message = AffinityDataPipeMessage.FromBytes(messageBytes);
                    // A failing request, such as GetProcessById throwing for a process that has
                    // exited, goes to the error handler instead of ending the watcher loop.
                    ErrorHandler.DoWithErrorHandling(() =>
                        {
                            Logger.LogLine("Assigning affinity using to x86 process " + message.ProcessId + " thread " + message.ThreadId + ": " + message.AffinityMask.Describe());
                            // A negative ThreadId asks for the whole process's affinity. Otherwise
                            // only the given thread is changed.
                            if (message.ThreadId < 0)
                            {
                                var process = Process.GetProcessById(message.ProcessId);
                                _affinityController.SetProcessCpuAffinity(process.Handle, (uint) process.Id, message.AffinityMask);
                            }
                            else
                            {
                                _affinityController.SetThreadAffinity((uint) message.ThreadId, message.AffinityMask);
                            }
                        }
                    );
                }
            }
        }

        /// <summary>
        /// The flag is cleared before the pipe is disposed so the watcher loop stops. A later
        /// startService call then creates a new pipe and thread.
        /// </summary>
        public void Dispose()
        {
            _isRunning = false;
            _dataPipe?.Dispose();
        }
    }
}

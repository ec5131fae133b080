/*
 * Listens on a cross-process data pipe for requests to set CPU affinity and applies each one
 * through the CpuAffinityController. The constructor starts the background reader thread at once,
 * then ties the service to SystemEnabledEvent (start) and SystemDisabledEvent (stop). Stopping
 * clears the running flag and disposes the pipe. Starting again creates a fresh pipe and reader
 * thread, and the flag keeps a second reader from starting while one is already running.
 */
using System;
using System.Diagnostics;
using nCrunch.Common;
using nCrunch.Common.Logging;
using nCrunch.Common.Threading;
using nCrunch.Core.Events;
using nCrunch.TestRuntime;

namespace nCrunch.Core.Threading
{
    public class CpuAffinityAssignmentService : IDisposable
    {
        private MultiprocessDataPipe _dataPipe;
        /// <summary>
        /// Volatile because event handlers and Dispose write it on other threads, while the reader
        /// thread's loop reads it.
        /// </summary>
        private volatile bool _isRunning;
        private readonly CpuAffinityController _affinityController;

        public CpuAffinityAssignmentService(CpuAffinityController affinityController)
        {
            _affinityController = affinityController;
            startService();

            // Dispose has cleared _isRunning by the time the system is re-enabled, so this call
            // builds a new pipe and reader thread.
            Common.EventPiping.EventRouter.SubscribeTo<SystemEnabledEvent>(_ =>
            {
                startService();
            });

            Common.EventPiping.EventRouter.SubscribeTo<SystemDisabledEvent>(_ =>
            {
                Dispose();
            });
        }

        private void startService()
        {
            if (_isRunning)
                return;

            _isRunning = true;
            // A new pipe is created on each start because Dispose disposes the previous one.
            _dataPipe = new MultiprocessDataPipe(CpuAffinityController.GetAffinityDataPipeName(), 4096, false);
            ServiceLocator.Get<IThreadFactory>().CreateThread(watchForAffinityAssignmentRequests, "CpuAffinityAssignmentService");
        }

        private void watchForAffinityAssignmentRequests()
        {
            while (_isRunning)
            {
                var messageBytes = _dataPipe.Read();

                // A null read carries no message, so the loop goes back to its _isRunning check,
                // which is how a stopped service leaves the loop.
                if (messageBytes == null)
                    continue;

                var message = AffinityDataPipeMessage.FromBytes(messageBytes);

                ErrorHandler.DoWithErrorHandling(() =>
                {
                    Logger.LogLine("Assigning affinity using to x86 process " + message.ProcessId +
                                   " thread " + message.ThreadId + ": " + message.AffinityMask.Describe());

                    // A negative thread id makes the request apply to a whole process, looked up
                    // by id. For example, ThreadId -1 with ProcessId 1234 sets affinity for
                    // process 1234. A thread id of 0 or more applies the mask to that single
                    // thread.
                    if (message.ThreadId < 0)
                    {
                        var process = Process.GetProcessById(message.ProcessId);
                        _affinityController.SetProcessCpuAffinity(process.Handle, (uint) process.Id, message.AffinityMask);
                    }
                    else
                    {
                        _affinityController.SetThreadAffinity((uint) message.ThreadId, message.AffinityMask, false);
                    }
                });
            }
        }

        public void Dispose()
        {
            _isRunning = false;
            _dataPipe?.Dispose();
        }
    }
}

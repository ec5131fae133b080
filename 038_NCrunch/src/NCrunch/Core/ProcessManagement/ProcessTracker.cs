/*
 * Records processes in a lock-guarded list once tracking has begun. BeginTrackingProcesses must
 * run first: until then TrackProcess ignores processes, and the count and index lookups need the
 * list to exist.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace nCrunch.Core.ProcessManagement
{
    public class ProcessTracker : IProcessTracker
    {
        private readonly object _processLockHandle = new object();
        private IList<Process> _processes;
        public void TrackProcess(Process process)
        {
            // A process passed in before tracking begins is dropped without error.
            if (_processes != null)
            {
                addProcess(process);
            }
        }

        private void addProcess(Process process)
        {
            lock (_processLockHandle)
            {
                _processes.Add(process);
            }
        }

        public void BeginTrackingProcesses()
        {
            // Calling this again replaces the list, so earlier tracked processes are forgotten.
            _processes = new List<Process>();
        }

        public int GetProcessCount()
        {
            lock (_processLockHandle)
            {
                return _processes.Count;
            }
        }

        public Process GetProcess(int index)
        {
            lock (_processLockHandle)
            {
                return _processes[index];
            }
        }
    }
}

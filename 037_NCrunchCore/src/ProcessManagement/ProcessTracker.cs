/*
 * Collects Process objects into a list once tracking has begun and reads them back by count and
 * index, each access under one lock.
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
            // Before BeginTrackingProcesses the list is null, so tracked processes are ignored;
            // calling it again starts a new empty list.
            if (_processes == null)
                return;

            addProcess(process);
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
            _processes = new List<Process>();
        }

        public int GetProcessCount()
        {
            // BeginTrackingProcesses must run first, since the list starts out null.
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

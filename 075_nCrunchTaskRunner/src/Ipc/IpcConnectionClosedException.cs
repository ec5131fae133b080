/*
 * Signals that the IPC channel was closed or disposed, reported to users as an unexpectedly
 * terminated task process.
 */
using System;

namespace nCrunch.TaskRunner.Ipc
{
    public class IpcConnectionClosedException : Exception
    {
        public IpcConnectionClosedException()
            : base("The NCrunch task process was unexpectedly terminated.  For information on how to troubleshoot this problem, please see https://docs.example/documentation/troubleshooting_process-terminated-unexpected-error")
        {
        }
    }
}

/*
 * Represents the failure raised when the task process on the other end of the inter-process
 * channel ends without warning.
 */
using System;

namespace nCrunch.TaskRunner.Ipc
{
    public class IpcConnectionClosedException : Exception
    {
        public IpcConnectionClosedException() : base("The NCrunch task process was unexpectedly terminated.  For information on how to troubleshoot this problem, please see https://www.docs.example/documentation/troubleshooting_process-terminated-unexpected-error")
        {            
        }
    } 
}

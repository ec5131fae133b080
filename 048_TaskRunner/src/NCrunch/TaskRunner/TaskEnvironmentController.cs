/*
 * Blocks a process until a terminate request arrives. Callers share one static event:
 * WaitForInstructions waits on it and TerminateProcess sets it.
 */
using System;
using System.Threading;

namespace nCrunch.TaskRunner
{
    public class TaskEnvironmentController 
    {     
        /// <summary>
        /// Manual reset, so once set it stays set and releases every current and later waiter.
        /// </summary>
        public static ManualResetEvent ExitFlag = new ManualResetEvent(false);

        public void TerminateProcess()
        {                                                           
            ExitFlag.Set();
        }

        public static void WaitForInstructions()
        {
            Console.WriteLine("Waiting for instructions");
            ExitFlag.WaitOne();
        }        
    }
}

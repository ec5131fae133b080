using System;
using System.Threading;

namespace NCrunch.TaskRunner
{
    public class RiderTaskEnvironmentController
    {
        /// <summary>
        /// Static so any instance's TerminateProcess releases the single process-wide wait.
        /// </summary>
        public static ManualResetEvent ExitFlag = new ManualResetEvent(false);

        public void TerminateProcess()
        {
            ExitFlag.Set();
        }

        //called from main program thread to wait for termination to be called
        //it will block the main thread from exiting until termination is called.
        public static void WaitForInstructions()
        {
            Console.WriteLine("Waiting for instructions");
            ExitFlag.WaitOne();
        }
    }
}

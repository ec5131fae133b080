/*
 * Holds the main thread until a remote TerminateProcess call sets the shared exit flag, after
 * which Program kills the process.
 */
namespace nCrunch.TaskRunner
{
    using System;
    using System.Threading;

    public class TaskEnvironmentController
    {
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

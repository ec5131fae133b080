/*
 * Default IThreadSuspender; Suspend blocks the calling thread for delay milliseconds with
 * Thread.Sleep.
 */
using System.Threading;

namespace nCrunch.Client.ProgressReporting
{
    public class ThreadSuspender : IThreadSuspender
    {
        public void Suspend(int delay)
        {
            Thread.Sleep(delay);
        }
    }
}

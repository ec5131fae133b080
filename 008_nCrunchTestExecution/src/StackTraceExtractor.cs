/*
 * Captures another running thread's call stack as text by suspending it, building a StackTrace
 * with file information and resuming it. The public extension retries up to 20 times and returns
 * an empty string when every attempt fails. Each attempt starts a helper thread that also resumes
 * the target after about 200 ms, so the target is not left suspended if the capture stalls.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace nCrunch.TestExecution
{
    public static class StackTraceExtractor
    {
        public static string TryExtractStackTraceFromRunningThread(this Thread thread)
        {
            StackTrace stackTrace = null;

            // Try up to 20 times, as the target thread may not be in a state where its stack can be captured.
            for (int attempt = 0; attempt < 20 && stackTrace == null; attempt++)
                stackTrace = tryExtractStackTraceFromRunningThread(thread);

            if (stackTrace != null)
                return stackTrace.ToString();

            return String.Empty;
        }

        private static StackTrace tryExtractStackTraceFromRunningThread(Thread targetThread)
        {
            StackTrace stackTrace = null;
            ManualResetEvent ready = new ManualResetEvent(false);

            new Thread(() =>
                           {
                               ready.Set();
                               Thread.Sleep(200);

                               try
                               {
                                   targetThread.Resume();
                               }
                               catch
                               {
                               }
                           }).Start();

            ready.WaitOne();

            // Suspend happens only after the helper has signalled, so its delayed Resume always
            // follows this call. Its exception, if the target is already running, is swallowed.
            targetThread.Suspend();

            try
            {
                stackTrace = new StackTrace(targetThread, true);
            }
            catch 
            {
            }
            finally
            {
                try
                {
                    targetThread.Resume();
                }
                catch
                {
                    // A failed Resume discards the trace, which makes the caller try again.
                    stackTrace = null;
                }
            }

            return stackTrace;
        }
    }
}

/*
 * Extension on Thread that returns an empty string for any thread, without inspecting it.
 */
using System.Threading;

namespace nCrunch.TestExecution
{
    public static class StackTraceExtractor
    {
        public static string TryExtractStackTraceFromRunningThread(this Thread thread)
        {
            return string.Empty;
        }
    }
}

/*
 * Tracks which native OS threads are nCrunch threads in a shared set of native thread IDs, guarded
 * by a lock on the set. ProcessThread objects from a process snapshot can then be checked against
 * that set.
 */
namespace nCrunch.Core.Threading
{
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.Threading;

    public static class ThreadExtensions
    {
        private static HashSet<int> _knownNCrunchThreadsByNativeThreadId = new HashSet<int>();

        [DllImport("kernel32")]
        private static extern int GetCurrentThreadId();
        
        public static void MarkAsNCrunchThread(this Thread thread)
        {
            // The calling thread's native ID is recorded, not that of the Thread argument, so this
            // must run on the thread being marked.
            int currentNativeThreadId = GetCurrentThreadId();
            lock (_knownNCrunchThreadsByNativeThreadId)
                _knownNCrunchThreadsByNativeThreadId.Add(currentNativeThreadId);
        }

        public static void MarkAsNonNCrunchThread(this Thread thread)
        {
            int currentNativeThreadId = GetCurrentThreadId();
            lock (_knownNCrunchThreadsByNativeThreadId)
            {
                // Unmarking a thread that was never marked does nothing.
                if (_knownNCrunchThreadsByNativeThreadId.Contains(currentNativeThreadId))
                    _knownNCrunchThreadsByNativeThreadId.Remove(currentNativeThreadId);
            }
        }

        public static bool IsNCrunchThread(this ProcessThread thread)
        {
            // ProcessThread.Id is the native thread ID, which is why the set stores kernel32 IDs
            // and not managed thread IDs.
            lock (_knownNCrunchThreadsByNativeThreadId)
                return _knownNCrunchThreadsByNativeThreadId.Contains(thread.Id);
        }
    }
}

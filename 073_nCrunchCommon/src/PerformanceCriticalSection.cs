using System;
using System.Diagnostics;
using nCrunch.Common.Logging;

namespace nCrunch.Common
{
    /// <summary>
    /// Times a block that must stay short (typically on the UI or a dispatcher thread) and logs
    /// it when it runs longer than its allowance: using (new PerformanceCriticalSection("name", 100)).
    /// </summary>
    public class PerformanceCriticalSection : IDisposable
    {
        private readonly string _name;
        private readonly long _allowedMilliseconds;
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        public PerformanceCriticalSection(string name, long allowedMilliseconds = 1000)
        {
            _name = name;
            _allowedMilliseconds = allowedMilliseconds;
        }

        public void Dispose()
        {
            _stopwatch.Stop();
            if (_stopwatch.ElapsedMilliseconds > _allowedMilliseconds)
                Logger.LogLine(LogVerbosity.Medium, "Performance critical section '{0}' took {1}ms (allowed {2}ms)", _name, _stopwatch.ElapsedMilliseconds, _allowedMilliseconds);
        }
    }
}

/*
 * Receives single log lines, each paired with its LogVerbosity level.
 */
using nCrunch.Common.Logging;

namespace nCrunch.Common
{
    public interface ILogWriter
    {
        void WriteLine(string line, LogVerbosity verbosity);
    }
}

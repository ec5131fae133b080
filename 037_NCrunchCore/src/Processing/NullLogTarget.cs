/*
 * Log target that discards every message written to it.
 */
using nCrunch.Common.Logging;

namespace nCrunch.Core.Processing
{
    public class NullLogTarget : ILogTarget
    {
        public void Write(LogVerbosity verbosity, string value)
        {

        }
    }
}

/*
 * Supplies two bug report entries from the shared-memory log buffer: its contention counter under
 * LogContention and a text dump of its log under LogData.
 */
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.Logging;
using nCrunch.Core;

namespace nCrunch.Client.Model
{
    public class BugReportLogCollector : IBugReportDataProvider
    {
        public System.Collections.Generic.IDictionary<string, string> GetBugReportEntries()
        {
            var buffer = ServiceLocator.Get<SharedMemoryLogBuffer>();
            return new Dictionary<string, string> {{"LogContention", buffer.GetLogContentionCounter()}, {"LogData", buffer.DumpLogToText()}};
        }
    }
}

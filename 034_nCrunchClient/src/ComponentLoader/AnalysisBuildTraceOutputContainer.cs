/*
 * Collects trace text from project loading, keyed by component, and gives it to bug reports as one
 * combined "Analysis Build Output" entry.
 */
using System.Collections.Generic;
using System.Text;
using nCrunch.Core;

namespace nCrunch.Client.ComponentLoader
{
    public class AnalysisBuildTraceOutputContainer : IAnalysisBuildTraceOutputContainer, IBugReportDataProvider
    {
        private IDictionary<string, string> _traceDataByComponent = new Dictionary<string, string>();

        public void StoreProjectLoadTraceData(string component, string traceData)
        {
            // The indexer overwrites, so a second call for the same component replaces its earlier
            // trace rather than appending to it.
            _traceDataByComponent[component] = traceData;
        }

        public IDictionary<string, string> GetBugReportEntries()
        {
            return new Dictionary<string, string>
            {
                {"Analysis Build Output", getBugReportEntries()},
            };
        }

        private string getBugReportEntries()
        {
            var builder = new StringBuilder();
            foreach (var pair in _traceDataByComponent)
            {
                // Each component's trace appears under a dashed header line with its name, in the
                // dictionary's enumeration order.
                builder.AppendLine("--------- " + pair.Key + @" ---------");
                builder.AppendLine(pair.Value + @"");
            }
            return builder.ToString();
        }
    }
}

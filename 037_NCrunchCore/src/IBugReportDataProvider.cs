/*
 * Contract for supplying named text entries to include in bug reports.
 */
using System.Collections.Generic;

namespace nCrunch.Core;

public interface IBugReportDataProvider
{
    IDictionary<string, string> GetBugReportEntries();
}

/*
 * Keeps the most recent unexpected-exception messages that pass through the error handler and
 * gives them to bug reports as one "Errors" entry, one message per line.
 */
using nCrunch.Common;
using System.Collections.Generic;
using System.Text;

namespace nCrunch.Core;

public class BugReportingErrorHandler : ErrorHandler, IBugReportDataProvider
{
    private List<string> _last200Errors = new List<string>();

    public IDictionary<string, string> GetBugReportEntries()
    {
        var errorsBuilder = new StringBuilder();
        foreach (var error in _last200Errors)
            errorsBuilder.AppendLine(error);

        return new Dictionary<string, string> { { "Errors", errorsBuilder.ToString() } };
    }

    protected override void doLogError(string message, ErrorCategory category)
    {
        base.doLogError(message, category);

        if (category == ErrorCategory.UnexpectedException)
        {
            // Dropping the oldest entry before adding caps the list at 200; messages of other
            // categories are logged by the base handler but not kept here.
            if (_last200Errors.Count >= 200)
                _last200Errors.RemoveAt(0);

            _last200Errors.Add(message);
        }
    }
}

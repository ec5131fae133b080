/*
 * Keeps the last 200 out-of-band error messages alongside the base handler's normal logging. It
 * hands them to bug reports as a single "Errors" entry with one message per line.
 */
using System.Collections.Generic;
using System.Text;
using nCrunch.BugReporting;
using nCrunch.Common;

namespace nCrunch.Core
{
    public class BugReportingErrorHandler : ErrorHandler, IBugReportDataProvider
    {
        private List<string> _last200Errors = new List<string>();

        public IDictionary<string, string> GetBugReportEntries()
        {
            StringBuilder errors = new StringBuilder();
            foreach (var error in _last200Errors)
                errors.AppendLine(error);

            return new Dictionary<string, string>()
            {
                { "Errors", errors.ToString() }
            };
        }

        protected override void doLogError(string message, ErrorCategory category)
        {
            base.doLogError(message, category);

            if (category == ErrorCategory.OutOfBandError)
            {
                // Removing the oldest entry before adding caps the list at 200 and keeps arrival
                // order. RemoveAt(0) shifts every remaining element down by one.
                if (_last200Errors.Count >= 200)
                    _last200Errors.RemoveAt(0);
                _last200Errors.Add(message);
            }
        }
    }
}

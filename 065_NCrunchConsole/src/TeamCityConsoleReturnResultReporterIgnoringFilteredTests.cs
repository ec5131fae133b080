/*
 * Narrows the ignored-test rule to tests that also match the automatic execution filter from
 * ClientSettings.
 */
using nCrunch.Client.Model;
using nCrunch.Client.Model.TestSelectorExpressions;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Core.Settings;

namespace NCrunch.Console
{
    public class TeamCityConsoleReturnResultReporterIgnoringFilteredTests : TeamCityConsoleReturnResultReporter
    {
        private SelectorNode _filter;

        public TeamCityConsoleReturnResultReporterIgnoringFilteredTests(IOutputWriter outputWriter)
            : base(outputWriter)
        {
        }

        protected override bool IgnoredFilter(ModelTest test)
        {
            // The filter is read and printed on the first call only and then reused for the life
            // of this instance, so later changes to the setting are not seen.
            if (_filter == null)
            {
                _filter = ServiceLocator.Get<ClientSettings>().TestsToExecuteAutomatically.Get();
                outputWriter.WriteLine($"Filter used for determining if tests are filtered: {_filter}");
            }
            return (test.IsIgnored || test.IsOutOfDate.Value) && _filter.Evaluate(test);
        }
    }
}

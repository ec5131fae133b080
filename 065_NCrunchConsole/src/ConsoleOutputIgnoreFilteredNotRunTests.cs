/*
 * Narrows the not-run check to tests matched by the selector for tests to execute automatically,
 * taken from the client settings. Tests outside that selector that were left unrun therefore do
 * not make the run end as TestsNotRun.
 */
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.Client.Model.TestSelectorExpressions;
using nCrunch.Client.Processing;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Core.Settings;

namespace NCrunch.Console
{
    public class ConsoleOutputIgnoreFilteredNotRunTests : ConsoleOutput
    {
        private SelectorNode _filter;

        protected override bool DetermineTestNotRunResult()
        {
            // The selector is fetched on the first call and kept for the life of this instance.
            if (_filter == null)
                _filter = ServiceLocator.Get<ClientSettings>().TestsToExecuteAutomatically.Get<SelectorNode>();

            return _allTests.Any((t) => ((!t.HasRun || t.IsOutOfDate.Value) && !t.IsIgnored && !t.TestName.IsFixtureTest && !t.DiscoveryData.IsExplicit && _filter.Evaluate(t)));
        }
    }
}

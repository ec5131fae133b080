/*
 * Changes whether tests are pinned. When that flips whether a test matches the automatic-execution
 * selector, its results are marked outdated in one event.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Model.TestSelectorExpressions;
using nCrunch.Client.Settings;
using nCrunch.Client.UI.TestTree;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Settings;

namespace nCrunch.Client.UI
{
    public class ModelTestPinner
    {
        public void PinTests(IList<ModelTest> testsToPin)
        {
            setTestPinStatus(testsToPin, true);
            // testsToPin must not be empty, because its first test is announced as selected after
            // the pin state changes.
            EventRouter.Publish(new TestSelectedEvent(testsToPin.First().TestName));
        }

        public void UnpinTests(IEnumerable<ModelTest> testsToUnpin)
        {
            setTestPinStatus(testsToUnpin, false);
        }

        private void setTestPinStatus(IEnumerable<ModelTest> tests, bool pinStatus)
        {
            var testsNeedingUpdate = new HashSet<ModelTest>();
            var changedTestsNeedingBroadcast = new List<ModelTest>();

            using (new ModelDataUpdate())
            {
                foreach (var test in tests)
                    if (test.IsPinned != pinStatus)
                    {
                        // The selector is evaluated before and after IsPinned changes. A test
                        // counts only when pinning changes whether it would run automatically.
                        var automationSelector = ServiceLocator.Get<ClientSettings>().TestsToExecuteAutomatically.Get<SelectorNode>();
                        var originalTestAutomationStatus = automationSelector.Evaluate(test);

                        test.IsPinned = pinStatus;
                        changedTestsNeedingBroadcast.Add(test);

                        if (originalTestAutomationStatus != automationSelector.Evaluate(test))
                            testsNeedingUpdate.Add(test);
                    }
            }

            // A single TestResultsOutdatedEvent covers all such tests and is stamped with the
            // current UTC time; none is sent when no selector result changed.
            if (testsNeedingUpdate.Count > 0)
                EventRouter.Publish(new TestResultsOutdatedEvent(testsNeedingUpdate.ToHashSet(), CurrentDate.UtcNow));
        }
    }
}

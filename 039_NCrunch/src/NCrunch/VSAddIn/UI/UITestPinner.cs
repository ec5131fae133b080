/*
 * Pins or unpins tests and announces the change through the event router. For each test whose
 * pinned state actually flips, it checks the current engine mode's passive-execution filter before
 * and after the change. Tests whose filter result changes are reported as having outdated results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.EngineModes;
using nCrunch.Client.Model;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Common;
using nCrunch.VSAddIn.UI.TestTree;

namespace nCrunch.VSAddIn.UI
{
    public class UITestPinner
    {
        public void PinTests(IList<UITest> testsToPin)
        {
            SetPinnedState(testsToPin, true);

            // First throws on an empty list, so at least one test must be passed; the first test
            // is published as selected.
            EventRouter.Publish(new TestSelectedEvent(testsToPin.First().TestName));
        }

        public void UnpinTests(IEnumerable<UITest> testsToUnpin)
        {
            SetPinnedState(testsToUnpin, false);
        }

        private void SetPinnedState(IEnumerable<UITest> tests, Boolean pinned)
        {
            EngineMode currentMode = ServiceLocator.Get<IEngineModeController>().CurrentMode;

            HashSet<UITest> outdatedTests = new HashSet<UITest>();
            List<UITest> updatedTests = new List<UITest>();

            foreach (UITest test in tests)
            {
                if (test.IsPinned != pinned)
                {
                    Boolean wasFiltered = currentMode.FilterTestForPassiveExecution(test);

                    test.IsPinned = pinned;
                    updatedTests.Add(test);

                    if (wasFiltered != currentMode.FilterTestForPassiveExecution(test))
                    {
                        outdatedTests.Add(test);
                    }
                }
            }

            // Published even when no test changed, with an empty array.
            EventRouter.Publish(new TestDataUpdatedEvent(updatedTests.ToArray(), new UITest[0], new UITest[0]));
            if (outdatedTests.Count > 0)
            {
                EventRouter.Publish(new TestResultsOutdatedEvent(outdatedTests.ToArray()));
            }
        }
    }
}

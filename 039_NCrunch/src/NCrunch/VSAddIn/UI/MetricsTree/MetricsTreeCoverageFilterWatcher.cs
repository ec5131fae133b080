/*
 * Keeps the latest set of tests targeted by the coverage filter so the metrics tree can read it
 * when it rebuilds. The watcher subscribes in its constructor, takes the set from each
 * CoverageFilterChangedEvent and clears it to null when the system is enabled.
 */
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Events;

namespace nCrunch.VSAddIn.UI.MetricsTree
{
    public class MetricsTreeCoverageFilterWatcher
    {
        /// <summary>
        /// Null or empty both count as no targeted tests for the synchroniser, and the set is the
        /// same instance the event carried.
        /// </summary>
        public HashSet<TestName> TestsTargetedByFilter { get; private set; }

        public MetricsTreeCoverageFilterWatcher()
        {
            EventRouter.SubscribeTo<SystemEnabledEvent>(OnSystemEnabled);
            EventRouter.SubscribeTo<Client.Model.ModelEvents.CoverageFilterChangedEvent>(OnCoverageFilterUpdated);
        }

        private void OnCoverageFilterUpdated(Client.Model.ModelEvents.CoverageFilterChangedEvent e)
        {
            if(e.TestsToTarget == null)
            {
                SetTestsTargetedByFilter(null);
                return;
            }

            SetTestsTargetedByFilter(e.TestsToTarget);
        }

        private void SetTestsTargetedByFilter(HashSet<TestName> testsToTarget)
        {
            TestsTargetedByFilter = testsToTarget;
        }

        /// <summary>
        /// Enabling the system drops any earlier target set, so rows built afterwards see no
        /// coverage-filter restriction until a new filter event arrives.
        /// </summary>
        private void OnSystemEnabled(SystemEnabledEvent pausedEvent)
        {
            SetTestsTargetedByFilter(null);
        }
    }
}

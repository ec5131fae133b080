/*
 * Carries the tests to churn when churn mode starts. An empty or missing list makes
 * EngineStateNotifier churn all tests, and the targets it receives add to any targets it already
 * holds.
 */
using nCrunch.Common;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.Model.ModelEvents
{
    public class ChurnModeActivatedEvent : SharedEvent
    {
        /// <summary>
        /// The params array lets callers pass no targets, which gives an empty array that the
        /// notifier treats as "all tests".
        /// </summary>
        public ChurnModeActivatedEvent(params TestName[] churnTargets)
        {
            ChurnTargets = churnTargets;
        }

        public TestName[] ChurnTargets { get; private set; }

        protected override string GetEventSummary()
        {
            return null;
        }
    }
}

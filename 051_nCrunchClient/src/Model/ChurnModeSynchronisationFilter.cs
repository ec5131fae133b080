/*
 * Follows churn mode through its activated and completed events. While churn mode is active, it
 * decides whether a new passing result for a test should be held back. That happens when some test
 * in the same fixture already has a failing result from an equal or newer snapshot.
 */
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.TestExecution;

namespace nCrunch.Client.Model
{
    public class ChurnModeSynchronisationFilter
    {
        private bool _churnModeActive;
        private IModelDataStore _modelDataStore;

        public ChurnModeSynchronisationFilter()
        {
            EventRouter.SubscribeTo<ChurnModeActivatedEvent>(e => { _churnModeActive = true; });
            EventRouter.SubscribeTo<ChurnModeCompletedEvent>(e => { _churnModeActive = false; });
            _modelDataStore = ServiceLocator.Get<IModelDataStore>();
        }

        /// <summary>
        /// Returns false outside churn mode and for a new failing result. Example: with
        /// newSnapshotVersion 5, a fixture test that failed at snapshot 5 or 7 gives true, while
        /// one that failed at snapshot 4 does not count.
        /// </summary>
        public bool WouldReplaceCurrentChurnModeFailureResult(ModelTest test, int newSnapshotVersion, ExecutedTest executedTest)
        {
            if (!_churnModeActive)
                return false;

            if (executedTest.Result == ExecutedTest.ExecutionResult.Fail)
                return false;

            var allModelTestsInFixture = _modelDataStore.GetAllTestsForFixture(test.TestName.TestFixtureName);

            foreach (var modelTestInFixture in allModelTestsInFixture)
            {
                if ((modelTestInFixture.ExecutionOutput != null) 
                    && (modelTestInFixture.ExecutionOutput.SnapshotVersion >= newSnapshotVersion)
                    && (modelTestInFixture.ExecutionOutput.IsFail))
                {
                    return true;
                }
            }

            return false;
        }
    }
}

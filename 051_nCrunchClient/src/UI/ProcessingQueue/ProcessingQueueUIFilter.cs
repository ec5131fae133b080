/*
 * Predicates that hide tasks from the processing queue view. A filter returns false for a task
 * that should be hidden.
 */
using nCrunch.Client.Processing;

namespace nCrunch.Client.UI.ProcessingQueue
{
    public abstract class ProcessingQueueUIFilter
    {
        public abstract bool TaskIsIncluded(LocalProcessingTask task);

        public class HidePendingTasks : ProcessingQueueUIFilter
        {
            /// <summary>
            /// Hides only tasks still in the Unprocessed state.
            /// </summary>
            public override bool TaskIsIncluded(LocalProcessingTask task) => task.State != TaskState.Unprocessed;
        }

        public class HideProcessingTasks : ProcessingQueueUIFilter
        {
            /// <summary>
            /// Hides tasks currently being processed.
            /// </summary>
            public override bool TaskIsIncluded(LocalProcessingTask task) => !task.IsBeingProcessed;
        }

        public class HideCompletedTasks : ProcessingQueueUIFilter
        {
            /// <summary>
            /// Hides tasks already processed.
            /// </summary>
            public override bool TaskIsIncluded(LocalProcessingTask task) => !task.IsProcessed;
        }
    }
}

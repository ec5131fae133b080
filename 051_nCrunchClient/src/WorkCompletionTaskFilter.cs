/*
 * Decides whether a build or analysis task still matters for finishing work, by checking whether
 * its component already has a succeeded task of the same kind. Build successes come from the list
 * passed in, and analysis successes come from the processing queue. Tasks of any other type always
 * count as necessary.
 */
using nCrunch.Client.Processing;
using nCrunch.Common;
using nCrunch.Core;
using System.Collections.Generic;
using System.Linq;

namespace nCrunch.Client
{
    public struct WorkCompletionTaskFilter
    {
        private HashSet<SnapshotComponent> _builtComponents;
        private HashSet<SnapshotComponent> _analysedComponents;

        public WorkCompletionTaskFilter(IList<LocalProcessingTask> processingTasks)
        {
            // For example, if this list holds a succeeded build for component A, any further build
            // task for A is reported as unnecessary.
            _builtComponents = processingTasks.Where(t => t is LocalBuildTask && ((LocalBuildTask)t).State == TaskState.ProcessingSucceeded).Select(t => t.TargetComponent).ToHashSet();
            _analysedComponents = ServiceLocator.Get<IProcessingQueue>().Tasks.Where(t => t is LocalAnalysisTask && ((LocalAnalysisTask)t).State == TaskState.ProcessingSucceeded).Select(t => t.TargetComponent).ToHashSet();
        }

        public bool CheckTaskIsNecessaryForWorkCompletion(LocalProcessingTask task)
        {
            if (task is LocalBuildTask)
                return !_builtComponents.Contains(task.TargetComponent);

            if (task is LocalAnalysisTask)
                return !_analysedComponents.Contains(task.TargetComponent);

            return true;
        }
    }
}

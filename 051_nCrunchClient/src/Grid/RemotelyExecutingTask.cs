/*
 * Pairs a local processing task with the flattened component dependencies of its task environment,
 * for a task sent to run remotely on the grid. Both values are fixed at construction.
 */
using nCrunch.Client.Processing;
using nCrunch.Core;

namespace nCrunch.Client.Grid
{
    public class RemotelyExecutingTask
    {
        public RemotelyExecutingTask(LocalProcessingTask task, FlattenedComponentDependencies componentsInTaskEnvironment)
        {
            Task = task;
            ComponentsInTaskEnvironment = componentsInTaskEnvironment;
        }

        public LocalProcessingTask Task
        {
            get;
            private set;
        }

        public FlattenedComponentDependencies ComponentsInTaskEnvironment
        {
            get;
            private set;
        }
    }
}

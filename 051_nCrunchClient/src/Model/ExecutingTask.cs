/*
 * Pairs a task Guid with a snapshot version, both of which are assigned once in the constructor.
 */
using System;

namespace nCrunch.Client.Model
{
    public class ExecutingTask
    {
        public ExecutingTask(Guid taskId, int snapshotVersion)
        {
            TaskId = taskId;
            SnapshotVersion = snapshotVersion;
        }

        public Guid TaskId { get; private set; }

        public int SnapshotVersion { get; private set; }
    }
}

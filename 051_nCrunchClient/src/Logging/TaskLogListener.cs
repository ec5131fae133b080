/*
 * Sends logged chunks to the processing task whose log id matches, appending each chunk's text to
 * that task's LoggedText. Tasks join and leave through the register and unregister methods. Every
 * access to the map locks the dictionary, so registering, unregistering and handling chunks never
 * interleave.
 */
using System.Collections.Generic;
using nCrunch.Client.Processing;
using nCrunch.Common;
using nCrunch.Common.Logging;
using nCrunch.Core.Logging;

namespace nCrunch.Client.Logging
{
    public class TaskLogListener : CoreLogListener
    {
        private Dictionary<TaskLogId, LocalProcessingTask> _taskByLogId = new Dictionary<TaskLogId, LocalProcessingTask>();

        public TaskLogListener()
        {
            // The listener only receives chunks if a SharedMemoryLogBuffer can be found here.
            ServiceLocator.TryGet<SharedMemoryLogBuffer>()?.RegisterListener(this);
        }

        public void RegisterTaskForLogMessages(LocalProcessingTask task)
        {
            // Registering a second task with the same id replaces the first.
            lock (_taskByLogId)
                _taskByLogId[new TaskLogId(task.TaskId)] = task;
        }

        public void UnregisterTaskForLogMessages(LocalProcessingTask task)
        {
            lock (_taskByLogId)
                _taskByLogId.Remove(new TaskLogId(task.TaskId));
        }

        protected override void handleLoggedChunk(LogDataChunk chunk)
        {
            LocalProcessingTask task = null;

            lock (_taskByLogId)
            {
                // Chunks for ids with no registered task are dropped. The append happens inside
                // the lock, so once unregistering returns the task gets no more text.
                if (_taskByLogId.TryGetValue(chunk.TaskLogId, out task))
                    task.LoggedText.Append(chunk.ToString());
            }
        }
    }
}

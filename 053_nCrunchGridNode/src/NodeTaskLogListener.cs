/*
 * Copies log chunks from a shared memory log buffer into the logged text of grid tasks registered
 * for them. The constructor subscribes to the buffer when the service locator has one. Tasks are
 * added and removed by their task id. DataLogged looks up each chunk's task under the same lock
 * and appends the chunk when its verbosity meets the task's client level.
 */
using nCrunch.Common;
using nCrunch.Common.Logging;
using nCrunch.Core;
using System;
using System.Collections.Generic;

namespace nCrunch.GridNode
{
    public class NodeTaskLogListener : ISharedMemoryLogListener
    {
        public NodeTaskLogListener()
        {
            // Without a registered buffer no chunks ever arrive, so registrations have no effect.
            ServiceLocator.TryGet<SharedMemoryLogBuffer>()?.RegisterListener(this);
        }

        public void DataLogged(LogDataChunk chunk)
        {
            // Chunks with the empty id belong to no task and are dropped before taking the lock.
            if (chunk.TaskLogId.Equals(TaskLogId.Empty))
                return;

            RegisteredLoggingTask registered = null;

            lock (_taskByLogId)
                _taskByLogId.TryGetValue(chunk.TaskLogId, out registered);

            // The chunk's text is appended only when its verbosity is at or above the client's
            // requested level.
            if (registered != null && registered.ClientLogVerbosity <= chunk.Verbosity)
                registered.Task.LoggedText.Append(chunk.ToString());
        }

        public void RegisterTaskForLogMessages(Core.Processing.TaskLogic task, LogVerbosity clientLogVerbosity)
        {
            lock (_taskByLogId)
            {
                // The indexer replaces any earlier registration for the same task id, so
                // registering again updates the verbosity.
                _taskByLogId[new TaskLogId(task.TaskId)] = new RegisteredLoggingTask(task, clientLogVerbosity);
            }
        }

        public void UnregisterTaskForLogMessages(Core.Processing.TaskLogic task)
        {
            lock (_taskByLogId)
            {
                _taskByLogId.Remove(new TaskLogId(task.TaskId));
            }
        }

        private Dictionary<TaskLogId, RegisteredLoggingTask> _taskByLogId = new Dictionary<TaskLogId, RegisteredLoggingTask>();

        private class RegisteredLoggingTask
        {
            public RegisteredLoggingTask(Core.Processing.TaskLogic task, LogVerbosity clientLogVerbosity)
            {
                Task = task;
                ClientLogVerbosity = clientLogVerbosity;
            }

            public Core.Processing.TaskLogic Task { get; private set; }
            public LogVerbosity ClientLogVerbosity { get; private set; }
        }
    }
}

/*
 * Serializable client message carrying a single task Guid, set at construction and read-only
 * afterwards.
 */
using System;

namespace nCrunch.Core.Grid.Messages
{
    [Serializable]
    public class ClientKillTaskRequestedMessage : ClientMessage
    {
        public ClientKillTaskRequestedMessage(Guid taskId)
        {
            TaskId = taskId;
        }

        public Guid TaskId { get; private set; }
    }
}

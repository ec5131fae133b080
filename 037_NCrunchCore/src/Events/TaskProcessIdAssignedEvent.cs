/*
 * Routed event linking a task Guid to a process id, optionally with a client grid address that
 * serves as its Key. The description-based constructor takes that description's address, or null
 * when the description is null. The summary reads taskId:processId.
 */
using System;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Grid;

namespace nCrunch.Core.Events
{
	public class TaskProcessIdAssignedEvent : RoutedEvent
	{
	    public TaskProcessIdAssignedEvent(Guid taskId, int processId, GridAddress clientAddress = null)
	    {
	        TaskId = taskId;
	        ProcessId = processId;
	        ClientAddress = clientAddress;
	    }

        public TaskProcessIdAssignedEvent(Guid taskId, int processId, GridClientDescription clientDescription)
            : this(taskId, processId, clientDescription?.Address)
        {
        }

	    public Guid TaskId { get; private set; }
		public int ProcessId { get; private set; }
		public GridAddress ClientAddress { get; private set; }

        public override object Key
        {
            get { return ClientAddress; }
        }

        /// <inheritdoc />
        protected override string GetEventSummary()
	    {
	        return TaskId + ":" + ProcessId;
	    }
	}
}

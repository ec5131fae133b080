/*
 * Gathers tasks during a using block and, on Dispose, hands them all to the queue's
 * AdjustPriorityOfTasks in one call, in the order they were added.
 */
using System;
using System.Collections.Generic;

namespace nCrunch.Client.Processing
{
	public class QueueTaskPriorityBatchUpdate : IDisposable
	{
		private IProcessingQueue _queue;
		private List<LocalProcessingTask> _tasks = new List<LocalProcessingTask>();

		public QueueTaskPriorityBatchUpdate( IProcessingQueue queue )
		{
			_queue = queue;
		}

		public void AddTaskToUpdate( LocalProcessingTask task )
		{
			_tasks.Add( task );
		}

		public void Dispose()
		{
			// This runs even when no task was added, in which case the queue receives an empty
			// list.
			_queue.AdjustPriorityOfTasks( _tasks );
		}
	}
}

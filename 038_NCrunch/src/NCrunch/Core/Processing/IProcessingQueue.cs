/*
 * Declares a task queue with batch enqueue, listing, predicate-based removal and activation.
 */
using System;
using System.Collections.Generic;

namespace nCrunch.Core.Processing
{
	public interface IProcessingQueue
	{
		void QueueTasks(IEnumerable<ProcessingTask> tasks);
		IList<ProcessingTask> GetTasks();
		void RemoveTasks(Func<ProcessingTask, bool> func);
		void Activate();
	}
}

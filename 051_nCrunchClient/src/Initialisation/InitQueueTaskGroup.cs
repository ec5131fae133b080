/*
 * Collects same-type queue tasks behind one progress task and recomputes its display from their
 * states each time a member starts or completes.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.ProgressReporting;
using nCrunch.Common.Logging;

namespace nCrunch.Client.Initialisation
{
	public class InitQueueTaskGroup
	{
		private ProgressTask _progressTask;
		private List<InitQueueTask> _tasks = new List<InitQueueTask>();

		public InitQueueTaskGroup(ProgressTask task)
		{
			_progressTask = task;
		}

		public void UpdateProgress()
		{
			var completedTaskCount = _tasks.Count(t => t.State == InitQueueTaskState.Complete);
			var currentlyRunningTaskCount = _tasks.Count(t => t.State == InitQueueTaskState.Running);

			// Finishes the progress task once every member is complete; an empty group counts as
			// complete too, since zero equals zero.
			if (completedTaskCount == _tasks.Count)
			{
				Logger.LogLine("InitQueueTask " + _progressTask?.ToString() + " is complete");
				_progressTask.Complete();
				return;
			}

			Logger.LogLine("InitQueueTask " + _progressTask?.ToString() + " progress: " + completedTaskCount + "/" + _tasks.Count);
			// For example, 3 of 5 complete with 1 running reports 3/5 with one active.
			_progressTask.SetAllProgress(completedTaskCount, _tasks.Count, currentlyRunningTaskCount);
		}

		public void Complete()
		{
			_progressTask.Complete();
		}

		public void AddTask(InitQueueTask task)
		{
			_tasks.Add(task);
		}

		public override string ToString()
		{
			return _progressTask.ToString();
		}
	}
}

/*
 * Describes the dependency state of a task in one of three forms: no dependencies, a known list,
 * or dependencies not available. A null internal list marks the not-available case, which makes
 * CanProcessTask false while TaskDependencies still returns an empty list.
 */
using System.Collections.Generic;

namespace nCrunch.Client.Processing
{
	public class TaskDependencyState
	{
		/// <summary>
		/// This shared empty array backs both the no-dependencies and the not-available cases, so
		/// TaskDependencies never returns null. Being an array, it throws NotSupportedException if
		/// something is added through IList.
		/// </summary>
		private static LocalProcessingTask[] _noTasks = new LocalProcessingTask[ 0 ];

		private IList<LocalProcessingTask> _taskDependencies;

		public static TaskDependencyState CreateWithNoDependencies()
		{
			return new TaskDependencyState( _noTasks );
		}

		public static TaskDependencyState CreateWithDependenciesAvailable( IList<LocalProcessingTask> taskDependencies )
		{
			return new TaskDependencyState( taskDependencies );
		}

		public static TaskDependencyState CreateWithDependenciesNotAvailable()
		{
			return new TaskDependencyState( null );
		}

		private TaskDependencyState( IList<LocalProcessingTask> taskDependencies )
		{
			_taskDependencies = taskDependencies;
		}

		public IList<LocalProcessingTask> TaskDependencies
		{
			get { return _taskDependencies ?? _noTasks; }
		}

		public bool CanProcessTask
		{
			get { return _taskDependencies != null; }
		}
	}
}

/*
 * Base for work items run by the initialisation queue: Start and Complete move the volatile state
 * and refresh the shared progress group, which counts member states.
 */
using nCrunch.Client.ProgressReporting;

namespace nCrunch.Client.Initialisation
{
	public abstract class InitQueueTask
	{
		private volatile InitQueueTaskState _state;

		public InitQueueTaskGroup Group { get; set; }

		public void Start()
		{
			_state = InitQueueTaskState.Running;
			Group?.UpdateProgress();
		}

		protected virtual bool IsSingleTask => true;

		public void Complete()
		{
			_state = InitQueueTaskState.Complete;
			Group?.UpdateProgress();
		}

		public InitQueueTaskState State => _state;

		public abstract InitQueueTaskGroup CreateGroup(ProgressReporter reporter);
		public abstract void Run();
	}
}

/*
 * Carries the identifier of a finished initialisation task and an optional count of projects left
 * through the event router, where a tracker removes the task from its list.
 */
using System;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.Initialisation
{
	public class InitialisationTaskCompletedEvent : SharedEvent
	{
		private Guid taskId;
		private int? projectsLeft;

		public InitialisationTaskCompletedEvent(Guid taskId, int? projectsLeft)
		{
			SetTaskId(taskId);
			SetProjectsLeft(projectsLeft);
		}

		public Guid TaskId
		{
			get { return taskId; }
		}

		private void SetTaskId(Guid value)
		{
			taskId = value;
		}

		public int? ProjectsLeft
		{
			get { return projectsLeft; }
		}

		private void SetProjectsLeft(int? value)
		{
			projectsLeft = value;
		}

		/// <summary>
		/// The event summary is the task's Guid alone.
		/// </summary>
		protected override string GetEventSummary()
		{
			return TaskId.ToString();
		}
	}
}

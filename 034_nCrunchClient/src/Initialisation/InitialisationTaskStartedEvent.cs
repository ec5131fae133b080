/*
 * Announces that an initialisation task has started or been renamed, carrying its Guid, display
 * name and an optional count of projects left. Publishing it again with an existing Guid updates
 * that task's name rather than adding a second entry.
 */
using System;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.Initialisation
{
	public class InitialisationTaskStartedEvent : SharedEvent
	{
		private Guid taskId;
		private string name;
		private int? projectsLeft;

		public InitialisationTaskStartedEvent(Guid taskId, string name, int? projectsLeft)
		{
			SetTaskId(taskId);
			SetName(name);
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

		public string Name
		{
			get { return name; }
		}

		private void SetName(string value)
		{
			name = value;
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
		/// Summary text looks like "&lt;guid&gt;: &lt;name&gt;".
		/// </summary>
		protected override string GetEventSummary()
		{
			return TaskId.ToString() + ": " + Name;
		}
	}
}

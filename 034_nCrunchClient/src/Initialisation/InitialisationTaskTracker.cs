/*
 * Keeps a live list of running initialisation tasks from router events and reports their names as
 * one comma-separated summary string. Started events add a task or rename an existing one in
 * place, and completed events remove it. An engine-disabled event clears the list. After each
 * change the summary is rebuilt, and the callback runs only when the summary differs from the last
 * one sent. All handlers run on the subscription thread passed to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.EngineHosting;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.Initialisation
{
	public partial class InitialisationTaskTracker
	{
		/// <summary>
		/// Kept in start order, which is the order names appear in the summary.
		/// </summary>
		private readonly List<ManagedTask> tasks = new List<ManagedTask>();
		/// <summary>
		/// Starts null, so an empty list before any task has started fires no callback.
		/// </summary>
		private string lastSummary;

		private readonly Action<string> summaryUpdateAction;

		public InitialisationTaskTracker(Action<string> summaryUpdateAction, EventSubscriptionThread subscriptionThread)
		{
			this.summaryUpdateAction = summaryUpdateAction;

			EventRouter.SubscribeTo<InitialisationTaskStartedEvent>(Notify, subscriptionThread);
			EventRouter.SubscribeTo<InitialisationTaskCompletedEvent>(Notify, subscriptionThread);
			EventRouter.SubscribeTo<EngineDisabledEvent>(Notify, subscriptionThread);
		}

		private void Notify(EngineDisabledEvent e)
		{
			tasks.Clear();
			ApplyUpdatedSummary();
		}

		private void Notify(InitialisationTaskStartedEvent e)
		{
			// A repeated Guid keeps the task's position and only replaces its name.
			var matchingTask = tasks.FirstOrDefault(t => t.TaskId == e.TaskId);
			if (matchingTask == null)
			{
				tasks.Add(new ManagedTask(e.TaskId, e.Name));
			}
			else
			{
				matchingTask.SetName(e.Name);
			}
			ApplyUpdatedSummary();
		}

		private void Notify(InitialisationTaskCompletedEvent e)
		{
			// An unknown Guid removes nothing, but the summary is still rebuilt and compared.
			tasks.RemoveAll(t => t.TaskId == e.TaskId);
			ApplyUpdatedSummary();
		}

		private void ApplyUpdatedSummary()
		{
			string updatedSummary;

			// Null means no task is running. Otherwise names are joined with ", ", so tasks "Load"
			// and "Build" give "Load, Build".
			if (tasks.Count == 0)
			{
				updatedSummary = null;
			}
			else
			{
				updatedSummary = string.Empty;
				bool isFirst = true;
				foreach (var task in tasks)
				{
					if (isFirst)
					{
						isFirst = false;
					}
					else
					{
						updatedSummary += ", ";
					}

					updatedSummary += task.Name;
				}
			}

			// String != compares values, so an identical rebuilt summary does not reach the
			// callback again.
			if (updatedSummary != lastSummary)
			{
				summaryUpdateAction(updatedSummary);
				lastSummary = updatedSummary;
			}
		}

		private sealed partial class ManagedTask
		{
			private readonly Guid taskId;
			private string name;

			public ManagedTask(Guid taskId, string name)
			{
				this.taskId = taskId;
				SetName(name);
			}
		}
	}
}

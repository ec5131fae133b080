/*
 * Records runtime activity for the HTML report by subscribing to router events and turning each
 * one into a collected record in the shared EventStore. The constructor calls Initialise, which
 * resolves the dispatcher and error handler, registers one handler per event type and then starts
 * a timer that samples load. Every handler and the timer callback run their work through
 * doWithExceptionHandling, so a failure is logged instead of thrown. Task events become
 * CollectedTaskEvent records tagged Queued, Removed, StateChange or Aborted, while grid, system
 * and model-alignment events map to their own collected types.
 */
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Client.Grid;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Processing;
using nCrunch.Client.Reports.HtmlReport.DataCollector.CollectedEvents;
using nCrunch.Client.Reports.HtmlReport.DataCollector.Model;
using nCrunch.Core.Events;
using System;
using System.Linq;

namespace nCrunch.Client.Reports.HtmlReport.DataCollector
{
	public class DataCollector : IDataCollector
	{
		/// <summary>
		/// Holds everything recorded here: handlers append through its Storage, and EventsTiming
		/// reads the same kind of store through Storage and Tasks.
		/// </summary>
		public EventStore Events { get; protected set; }

		private ICoreMessageDispatcher _coreMessageDispatcher;
		private IErrorHandler _errorHandler;

		public DataCollector()
		{
			Events = new EventStore();
			Initialise();
		}

		/// <summary>
		/// Both services are resolved before any subscription, so that handlers and the catch path
		/// in doWithExceptionHandling find them set when they run.
		/// </summary>
		protected void Initialise()
		{
			_coreMessageDispatcher = ServiceLocator.Get<ICoreMessageDispatcher>();
			_errorHandler = ServiceLocator.Get<IErrorHandler>();

			EventRouter.SubscribeTo<SystemEnabledEvent>(systemEnabledEventHandler);
			EventRouter.SubscribeTo<SystemDisabledEvent>(systemDisabledEventHandler);

			EventRouter.SubscribeTo<TaskQueuedEvent>(taskQueuedEventHandler);
			EventRouter.SubscribeTo<TasksRemovedFromQueueEvent>(taskRemovedFromQueueEventHandler);
			EventRouter.SubscribeTo<TaskStateChangedEvent>(taskStateChangedEventHandler);
			EventRouter.SubscribeTo<TaskAbortedEvent>(taskAbortedEventHandler);

			EventRouter.SubscribeTo<GridNodeAddedEvent>(GridNodeAddedEventHandler);
			EventRouter.SubscribeTo<GridNodeRemovedEvent>(GridNodeRemovedEventHandler);

			EventRouter.SubscribeTo<TestExecutionCompletedEvent>(TestExecutionEventHandler);

			EventRouter.SubscribeTo<GridNodeTaskCompletedForOtherClientEvent>(gridNodeTaskCompletedForOtherClientsHandler);
			EventRouter.SubscribeTo<GridNodeTasksStartedForOtherClientsEvent>(gridNodeTaskStartedForOtherClientsHandler);

			EventRouter.SubscribeTo<ClientModelAlignedEvent>(clientModelAlignedEventHandler);

			// Every 500 ms checkUtilisation adds one load sample, which gives two samples per
			// second of run time.
			var utilisationTimer = ServiceLocator.Get<ITimerFactory>().CreateTimer(new TimeSpan(0, 0, 0, 0, 500), checkUtilisation, true);
		}

		private void clientModelAlignedEventHandler(ClientModelAlignedEvent clientModelAlignedEvent)
		{
			doWithExceptionHandling(() => Events.Storage.AddEvent(new CollectedClientModelAlignedEvent()));
		}

		private void gridNodeTaskStartedForOtherClientsHandler(GridNodeTasksStartedForOtherClientsEvent gridNodeTasksStartedForOtherClientsEvent)
		{
			doWithExceptionHandling(() =>
			{
				// If the event or its Tasks list is null, the record gets an empty task list, and
				// a null event also gives an empty node id; a null ClientDescription or Address
				// inside a task still throws, and that record is dropped and logged.
				var tasks = gridNodeTasksStartedForOtherClientsEvent?.Tasks?.Select(n => new CollectedOtherGridTask(n.ClientDescription.Address.HostOrIp, n.TaskId)).ToList() ??
							new System.Collections.Generic.List<CollectedOtherGridTask>();
				Events.Storage.AddEvent(new CollectedGridTaskForOtherClientEvent(gridNodeTasksStartedForOtherClientsEvent?.NodeId.ToString() ?? "", tasks));
			});
		}

		private void gridNodeTaskCompletedForOtherClientsHandler(GridNodeTaskCompletedForOtherClientEvent gridNodeTaskCompletedForOtherClientEvent)
		{
			doWithExceptionHandling(() => Events.Storage.AddEvent(new CollectedGridTaskForOtherClientCompletedEvent(gridNodeTaskCompletedForOtherClientEvent.TaskId, gridNodeTaskCompletedForOtherClientEvent.NodeId.ToString())));
		}

		private void checkUtilisation()
		{
			// Uses the overload without a timestamp, so the sample's time is left to
			// UtilisationCollection.
			doWithExceptionHandling(() => Events.Storage.AddUtilisation(_coreMessageDispatcher.LoadTracker.GetLoadPercentage()));
		}

		private void TestExecutionEventHandler(TestExecutionCompletedEvent testExecutionCompletedEvent)
		{
			doWithExceptionHandling(() =>
			{
			});
		}

		private void GridNodeRemovedEventHandler(GridNodeRemovedEvent gridNodeRemovedEvent)
		{
			// A null NodeId is stored as a null node id rather than causing a failure.
			doWithExceptionHandling(() => Events.Storage.AddEvent(new CollectedGridNodeEvent(gridNodeRemovedEvent.NodeId?.ToString(), CollectedGridNodeEventType.Disconnected)));
		}

		private void GridNodeAddedEventHandler(GridNodeAddedEvent gridNodeAddedEvent)
		{
			doWithExceptionHandling(() => Events.Storage.AddEvent(new CollectedGridNodeEvent(gridNodeAddedEvent.NodeId?.ToString(), CollectedGridNodeEventType.Connected)));
		}

		private void taskAbortedEventHandler(TaskAbortedEvent taskAbortedEvent)
		{
			doWithExceptionHandling(() =>
			{
				// The task's state is recorded as it is at abort time, DteName falls back to an
				// empty string when there is no target component, and GetProcessingTaskType maps
				// the task's exact runtime type.
				Events.Storage.AddEvent(new CollectedTaskEvent(
					CollectedTaskType.Aborted,
					taskAbortedEvent.Task.TaskId,
					taskAbortedEvent.Task.GridNodeToExecuteOn?.ToString(),
					taskAbortedEvent.Task.State,
					taskAbortedEvent.Task.GetType().GetProcessingTaskType(),
					taskAbortedEvent.Task?.TargetComponent?.DteName ?? ""));
			});
		}

		private void taskStateChangedEventHandler(TaskStateChangedEvent taskStateChangedEvent)
		{
			doWithExceptionHandling(() =>
			{
				Events.Storage.AddEvent(new CollectedTaskEvent(
					CollectedTaskType.StateChange, 
					taskStateChangedEvent.Task.TaskId, 
					taskStateChangedEvent.Task.GridNodeToExecuteOn?.ToString(),
					taskStateChangedEvent.Task.State, 
					taskStateChangedEvent.Task.GetType().GetProcessingTaskType(),
					taskStateChangedEvent.Task?.TargetComponent?.DteName ?? ""));
			});
		}

		private void taskRemovedFromQueueEventHandler(TasksRemovedFromQueueEvent tasksRemovedFromQueueEvent)
		{
			doWithExceptionHandling(() =>
			{
				// Produces one Removed record per unqueued task; the whole loop is one guarded
				// action, so an exception on one task skips the tasks after it.
				foreach (var task in tasksRemovedFromQueueEvent.TasksUnqueued)
				{
					Events.Storage.AddEvent(new CollectedTaskEvent(
						CollectedTaskType.Removed,
						task.TaskId,
						task.GridNodeToExecuteOn?.ToString(),
						task.State,
						task.GetType().GetProcessingTaskType(),
						task?.TargetComponent?.DteName ?? ""));
				}
			});
		}

		private void taskQueuedEventHandler(TaskQueuedEvent taskQueuedEvent)
		{
			doWithExceptionHandling(() =>
			{
				Events.Storage.AddEvent(new CollectedTaskEvent(
					CollectedTaskType.Queued,
					taskQueuedEvent.Task.TaskId,
					taskQueuedEvent.Task.GridNodeToExecuteOn?.ToString(),
					taskQueuedEvent.Task.State,
					taskQueuedEvent.Task.GetType().GetProcessingTaskType(),
					taskQueuedEvent.Task?.TargetComponent?.DteName ?? ""));
			});
		}

		private void systemDisabledEventHandler(SystemDisabledEvent systemDisabledEvent)
		{
			doWithExceptionHandling(() => Events.Storage.AddEvent(new CollectedSystemDisabledEvent()));
		}

		private void systemEnabledEventHandler(SystemEnabledEvent systemEnabledEvent)
		{
			doWithExceptionHandling(() => Events.Storage.AddEvent(new CollectedSystemEnabledEvent()));
		}

		/// <summary>
		/// Catches every exception from the action and passes it to the error handler, so a bad
		/// event costs only its own record.
		/// </summary>
		private void doWithExceptionHandling(Action action)
		{
			try
			{
				action.Invoke();
			}
			catch (Exception ex)
			{
				_errorHandler.LogException(ex);
			}
		}
	}
}

/*
 * Local task that builds one snapshot component. ExtractCoverageReportStructure must be set before
 * PrepareForProcessing, because that method creates the BuildTaskLogic from the property, the
 * snapshot version and the custom environment variables. A start notification is sent only while
 * the component is still in use. After processing, the task reports completion to
 * TaskCompletionHandler with the component's LocalBuildOutput, perf tracker and logged text, then
 * frees the logic. A successful run that the logic marks as aborted skips that report.
 */
namespace nCrunch.Client.Processing
{
	using System;
	using Core;
	using Core.Grid;
	using System.Collections.Generic;
	using System.Linq;
	using Common;
	using Common.Containers;
	using Compiler;
	using Core.Processing;
	using Core.Settings;
	using Settings;

	public class LocalBuildTask : LocalProcessingTask
	{
		/// <summary>
		/// Holds the same component passed to the base as the target.
		/// </summary>
		private readonly SnapshotComponent _sourceComponent;
		private BuildTaskLogic _logic;

		public LocalBuildTask( SnapshotComponent targetComponent, GridNodeId node ) : base( targetComponent )
		{
			this.GridNodeToExecuteOn = node;
			_sourceComponent = targetComponent;
			this.RiskContribution = 1;
		}

		public Boolean ExtractCoverageReportStructure { get; set; }

		public override ResourceUsageStamp ResourcesUsed => ResourceUsageStamp.Empty;

		public override String Name => "Build " + this.TargetComponent.DteName + " on " + this.GridNodeToExecuteOn;

		public override void PrepareForProcessing()
		{
			base.PrepareForProcessing();

			var version = ServiceLocator.Get<ISnapshot>().Version;
			var customVariables = ServiceLocator.Get<ClientSettings>().CustomEnvironmentVariables.Get<CustomVariable[]>();
			// The logic is created and prepared even for a component no longer in use; only the
			// start notification is skipped.
			_logic = new BuildTaskLogic( _taskId, _sourceComponent, version, GridClientId.Local, ResourcesUsed, customVariables, ExtractCoverageReportStructure );

			if ( !_sourceComponent.IsNoLongerInUse )
			{
				ServiceLocator.Get<TaskCompletionHandler>().HandleBuildStarted( _sourceComponent, version, GridNodeId.Local );
			}

			_logic.PrepareForProcessing();
		}

		/// <summary>
		/// Copies the coverage flag only from another LocalBuildTask; any other task type leaves
		/// this one unchanged.
		/// </summary>
		public override void CopyProperties(LocalProcessingTask task)
		{
			var localBuildTask = task as LocalBuildTask;
			if (localBuildTask != null)
			{
				this.ExtractCoverageReportStructure = localBuildTask.ExtractCoverageReportStructure;
			}
		}

		protected override TaskLogic Logic => _logic;

		public override Boolean IsTimeCritical => true;

		public override void CompleteProcessing( Boolean processingSuccessful )
		{
			_logic.CompleteProcessing( processingSuccessful );
			base.CompleteProcessing( processingSuccessful );
		}

		public override void AfterProcessingCompletedSuccessfully()
		{
		    // An aborted run still frees the logic but sends no completion.
		    if ( !_logic.ProcessingWasAborted )
		    {
				ServiceLocator.Get<TaskCompletionHandler>().HandleBuildCompleted( _sourceComponent, _logic.GetComponentIdsInBuildEnvironment(), true, _sourceComponent.LocalBuildOutput, GridNodeId.Local, this.PerfTracker, this.LoggedText );
            }

			_logic.Free();
		}

		public override void AfterProcessingFailed()
		{
			// On failure, completion is reported as unsuccessful without checking the abort flag.
			ServiceLocator.Get<TaskCompletionHandler>().HandleBuildCompleted( _sourceComponent, _logic.GetComponentIdsInBuildEnvironment(), false, _sourceComponent.LocalBuildOutput, GridNodeId.Local, this.PerfTracker, this.LoggedText );
			_logic.Free();
		}

		public override FlattenedComponentDependencies GetComponentsInTaskEnvironment()
		{
			// The environment is the component plus its direct dependencies only, and the same set
			// is passed as both constructor arguments.
			var components = new HashSet<SnapshotComponent> { _sourceComponent };
			components.AddRange( _sourceComponent.SnapshotComponentDependencies.Select( c => c.Component ) );
			return new FlattenedComponentDependencies( components, components );
		}

		public override TaskDependencyState DoGetDependencies()
		{
			var additionalTasksNeeded = new List<LocalProcessingTask>();

			foreach ( var dependantComponent in this.TargetComponent.SnapshotComponentDependencies.Select( c => c.Component ) )
			{
				var depTasks = findTasksInQueueBySnapshotComponent( dependantComponent );
				// A single dependency with no queued build task makes the whole state unavailable.
				// With dependencies A and B and only A queued, the result is not-available; with
				// both queued, the result lists both tasks. A component with no dependencies
				// yields available with an empty list.
				if ( depTasks.Count == 0 )
				{
					return TaskDependencyState.CreateWithDependenciesNotAvailable();
				}

				additionalTasksNeeded.AddRange( depTasks );
			}

			return TaskDependencyState.CreateWithDependenciesAvailable( additionalTasksNeeded );
		}

		private IList<LocalProcessingTask> findTasksInQueueBySnapshotComponent(SnapshotComponent snapshotComponent)
		{
			return Queue.Tasks.Where( t => t is LocalBuildTask && t.TargetComponent == snapshotComponent ).ToArray();
		}
	}
}

/*
 * Local task that analyses one snapshot component. PrepareForProcessing must run first: it rejects
 * components no longer in use, reports the analysis start through TaskCompletionHandler, then
 * creates and prepares an AnalysisTaskLogic from the snapshot, custom environment variables and
 * the RDI resolver's SplitSnapshot. CompleteProcessing and the two After... methods all use that
 * logic object. Each After... method reports completion with its success flag and the component's
 * LocalAnalysisOutput, then frees the logic. The task depends on the queued local build tasks for
 * the components in its flattened dependency set.
 */
namespace nCrunch.Client.Processing
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Common;
	using Compiler;
	using Core;
	using Core.Grid;
	using Core.Processing;
	using Core.RuntimeDataInspection;
	using Core.Settings;
	using Settings;

	public class LocalAnalysisTask : LocalProcessingTask
	{
		private AnalysisTaskLogic _logic;

		public LocalAnalysisTask( SnapshotComponent targetComponent, GridNodeId node ) : base( targetComponent )
		{
			this.Priority = 750;
			this.GridNodeToExecuteOn = node;
			this.RiskContribution = 0;
		}

		public override ResourceUsageStamp ResourcesUsed => ResourceUsageStamp.Empty;

		public override String Name => "Analyse " + this.TargetComponent.DteName + " on " + this.GridNodeToExecuteOn;

		public override void PrepareForProcessing()
		{
			base.PrepareForProcessing();

			if ( this.TargetComponent.IsNoLongerInUse )
			{
				// This throw comes before the start notification, so no analysis start is reported
				// for a component that is no longer in use.
				throw new Exception( "Cannot analyse component that is no longer in use" );
			}

			var snapshot = ServiceLocator.Get<ISnapshot>();

			// The start is always reported for GridNodeId.Local, whatever node was given to the
			// constructor.
			ServiceLocator.Get<TaskCompletionHandler>().HandleAnalysisStarted( this.TargetComponent, snapshot.Version, GridNodeId.Local );

			var customVariables = ServiceLocator.Get<ClientSettings>().CustomEnvironmentVariables.Get<CustomVariable[]>();
			var rdiDataResolver = ServiceLocator.Get<IRdiLocalDataResolver>();

			_logic = new AnalysisTaskLogic( _taskId, TargetComponent, snapshot, ResourcesUsed, GridClientId.Local, customVariables, rdiDataResolver.SplitSnapshot );
			_logic.PrepareForProcessing();
		}

		protected override TaskLogic Logic => _logic;

		public override Boolean IsTimeCritical => true;

		public override TaskDependencyState DoGetDependencies()
		{
			var testComponentDependencies = this.TargetComponent.GetFlattenedDependencies();
			// This always reports the dependencies as available, even when some builds are not
			// queued. For example, with dependencies A and B but only A's build task queued, the
			// result is just [build A].
			return TaskDependencyState.CreateWithDependenciesAvailable( Queue.Tasks.Where( x => x is LocalBuildTask && testComponentDependencies.AllDependencies.Contains( x.TargetComponent ) ).ToList() );
		}

		public override void CompleteProcessing( Boolean processingSuccessful )
		{
			// The logic is completed before the base class runs its own completion.
			_logic.CompleteProcessing( processingSuccessful );
			base.CompleteProcessing( processingSuccessful );
		}

		public override void AfterProcessingFailed()
		{
			base.AfterProcessingFailed();

			// Component ids are read from the logic before Free is called, because Free ends the
			// logic's use.
			ServiceLocator.Get<TaskCompletionHandler>().HandleAnalysisCompleted( _logic.TargetComponent, _logic.GetComponentIdsInAnalysisEnvironment(), false, _logic.TargetComponent.LocalAnalysisOutput, GridNodeId.Local );
			_logic.Free();
		}

		public override FlattenedComponentDependencies GetComponentsInTaskEnvironment()
		{
			return this.TargetComponent.GetFlattenedDependencies();
		}

		public override void AfterProcessingCompletedSuccessfully()
		{
			base.AfterProcessingCompletedSuccessfully();

			ServiceLocator.Get<TaskCompletionHandler>().HandleAnalysisCompleted( _logic.TargetComponent, _logic.GetComponentIdsInAnalysisEnvironment(), true, _logic.TargetComponent.LocalAnalysisOutput, GridNodeId.Local );
			_logic.Free();
		}
	}
}

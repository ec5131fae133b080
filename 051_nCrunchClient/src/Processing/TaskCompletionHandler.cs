/*
 * Turns build, analysis and test-execution outcomes for snapshot components into routed events.
 * Build and analysis phases each have their own deduplicator, so the first report of a newer
 * snapshot version for a component is published as the primary event. Completed primary builds and
 * analyses are also stored on the component and applied to it. Test completion takes the state
 * retained for the task, aborts when any component in the test environment is no longer in use,
 * and otherwise attaches per-test performance data before publishing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Common.PerformanceTracking;
using nCrunch.Compiler;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core;
using nCrunch.Core.Grid;
using nCrunch.Core.Processing;
using nCrunch.TestExecution;

namespace nCrunch.Client.Processing
{
	public class TaskCompletionHandler
	{
		/// <summary>
		/// There are four separate trackers so that a version already counted as started still
		/// counts as new on completion, and so that build and analysis versions never affect each
		/// other.
		/// </summary>
		private readonly TaskCompletionDeduplicator _buildStartedEventDeduplicator = new TaskCompletionDeduplicator();
		private readonly TaskCompletionDeduplicator _analysisStartedEventDeduplicator = new TaskCompletionDeduplicator();
		private readonly TaskCompletionDeduplicator _buildCompletedEventDeduplicator = new TaskCompletionDeduplicator();
		private readonly TaskCompletionDeduplicator _analysisCompletedEventDeduplicator = new TaskCompletionDeduplicator();

		public void HandleBuildStarted( SnapshotComponent component, int snapshotVersion, GridNodeId gridNode )
		{
			// Components that are no longer in use produce no events and leave the deduplicator
			// untouched.
			if( component.IsNoLongerInUse )
				return;

			if( _buildStartedEventDeduplicator.CheckIfPrimaryEventShouldBePublished( component, snapshotVersion ) )
			{
				EventRouter.Publish( new PrimaryBuildStartedEvent( component, snapshotVersion, gridNode ) );
				// Returning here makes the primary and plain build-started events exclusive. The
				// analysis handlers differ: they always publish the plain event as well.
				return;
			}

			EventRouter.Publish( new BuildStartedEvent( component, snapshotVersion, gridNode ) );
		}
	
		public void HandleBuildCompleted( SnapshotComponent component, IList<ComponentUniqueName> componentIdsInBuildEnvironment, bool wasSuccessful, BuildOutput buildOutput, GridNodeId gridNode, PerfTracker perfTracker, StringBuilder buildLogs )
		{
			// A missing build output ends handling before deduplication, because its
			// SnapshotVersion is what gets compared.
			if ( buildOutput == null )
				return;

			if( component.IsNoLongerInUse )
				return;

			if( _buildCompletedEventDeduplicator.CheckIfPrimaryEventShouldBePublished( component, buildOutput.SnapshotVersion ) )
			{
				// The previous primary output is captured before it is replaced, so the event can
				// carry both the old and the new outputs.
				var previousBuildOutput = component.PrimaryBuildOutput;

				component.PrimaryBuildOutput = buildOutput;
				component.ApplyTaskOutput( buildOutput );

				EventRouter.Publish( new PrimaryBuildCompletedEvent( component, buildOutput, previousBuildOutput, componentIdsInBuildEnvironment, wasSuccessful, gridNode, perfTracker, buildLogs ) );
				return;
			}

			EventRouter.Publish( new BuildCompletedEvent( component, buildOutput, componentIdsInBuildEnvironment, wasSuccessful, gridNode, perfTracker, buildLogs ) );
		}

		public void HandleAnalysisStarted( SnapshotComponent component, int snapshotVersion, GridNodeId gridNode )
		{
			if( component.IsNoLongerInUse )
				return;

			// Every report from a component in use publishes the plain event first; the primary
			// event follows only for a newer snapshot version.
			EventRouter.Publish( new AnalysisStartedEvent( component, snapshotVersion, gridNode ) );

			if( _analysisStartedEventDeduplicator.CheckIfPrimaryEventShouldBePublished( component, snapshotVersion ) )
				EventRouter.Publish( new PrimaryAnalysisStartedEvent( component, snapshotVersion, gridNode ) );
		}

		public void HandleAnalysisCompleted( SnapshotComponent component, IList<ComponentUniqueName> componentIdsInTestEnvironment, bool wasSuccessful, AnalysisOutput analysisOutput, GridNodeId gridNode )
		{
			if( component.IsNoLongerInUse )
				return;

			EventRouter.Publish( new AnalysisCompletedEvent( component, analysisOutput, componentIdsInTestEnvironment, wasSuccessful, gridNode ) );

			// analysisOutput.SnapshotVersion is read directly, so this path expects a non-null
			// analysis output.
			if( _analysisCompletedEventDeduplicator.CheckIfPrimaryEventShouldBePublished( component, analysisOutput.SnapshotVersion ) )
			{
				// Unlike the build path, the previous primary analysis output is not captured or
				// passed on in the event.
				component.PrimaryAnalysisOutput = analysisOutput;
				component.ApplyTaskOutput( analysisOutput );

				EventRouter.Publish( new PrimaryAnalysisCompletedEvent( component, analysisOutput, componentIdsInTestEnvironment, wasSuccessful, gridNode ) );
			}
		}

		public void HandleTestExecutionCompleted(
			SnapshotComponent component,
			HashSet<SnapshotComponent> componentsInTestEnvironment,
			int snapshotVersion,
			TestTaskOutput testOutput,
			DirectoryPath workspaceBasePath,
			ComponentTestExecutionMap[] testExecutionMaps,
			IDictionary<MemberId, int> compiledMemberVersionsById,
			GridNodeId gridNode,
			Guid taskId,
			bool taskSucceeded,
			PerfTracker taskPerfData,
			IList<TestPipeline.TestPipelineGroup> queuedTests )
		{
			// The retained state is retrieved, which removes it from the retainer, before the
			// abort check. Its members are only read on the success path below.
			var retainedState = ServiceLocator.Get<TestExecutionTaskStateRetainer>().RetrieveStateForTestTask<TestTaskRetainedState>( taskId );

			// A single out-of-use component in the environment aborts the whole result, and the
			// abort event lists the name of every test in the output.
			if( componentsInTestEnvironment.Any( c => c.IsNoLongerInUse ) )
			{
				EventRouter.Publish( new TestExecutionAbortedEvent( component, testOutput.Tests.Select( t => t.TestName ).ToArray(), taskId ) );
				return;
			}

			component.ApplyTaskOutput( testOutput );

			applyPerfDataToExecutedTests( testOutput, taskPerfData, queuedTests );

			EventRouter.Publish( new TestExecutionCompletedEvent( component, componentsInTestEnvironment.Select( c => c.UniqueName ).ToArray(), testOutput.Tests,
				snapshotVersion, workspaceBasePath, testExecutionMaps, retainedState.ComponentMappingData, retainedState.RdiStructures, compiledMemberVersionsById, retainedState.AssemblyClassMethodData, gridNode, taskId, taskSucceeded ) );
		}

		private static void applyPerfDataToExecutedTests( TestTaskOutput testOutput, PerfTracker taskPerfData, IList<TestPipeline.TestPipelineGroup> queuedTests )
		{
			// Maps each queued test name, and also its fixture name, to its group's perf tracker.
			// A fixture shared by tests in several groups ends up mapped to the last group
			// visited.
			var perfDataByTestName = new Dictionary<TestName, PerfTracker>( queuedTests.Count );
			foreach( var group in queuedTests )
				foreach( var test in group.Tests )
					perfDataByTestName[ test.TestName.TestFixtureName ] = perfDataByTestName[ test.TestName ] = group.PerfTracker;

			// An executed entry named after a fixture finds its group through the fixture key. Any
			// other name that was not queued makes the indexer throw KeyNotFoundException.
			foreach( var executed in testOutput.Tests )
			{
				executed.PerfTracker = new PerfTracker();
				
				// Each test gets a fresh tracker: the group's data is added with non-runtime data
				// ignored, then the task's data is added in full.
				executed.PerfTracker.AddTrackedPerfDataToContext( perfDataByTestName[ executed.TestName ], ignoreNonRuntimeData: true );
				executed.PerfTracker.AddTrackedPerfDataToContext( taskPerfData, ignoreNonRuntimeData: false );
			}
		}
	}
}

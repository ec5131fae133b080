/*
 * Defines the routed events for test execution: started, aborted and completed. Started and
 * completed derive from TestExecutionEvent, which carries the component and snapshot version and
 * summarises them as the DteName plus the version. The aborted event derives directly from
 * RoutedEvent and summarises as its aborted test names. The completed event bundles test results
 * with mapping data, Rdi structures, compiled member versions and class-method data.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Compiler;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core;
using nCrunch.Core.Processing;
using nCrunch.Core.Grid;
using nCrunch.TestExecution;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.Processing
{
	public abstract class TestExecutionEvent : RoutedEvent
	{
		/// <summary>
		/// These two properties have public setters, unlike the rest here, so subscribers can
		/// change them after construction.
		/// </summary>
		public int SnapshotVersion { get; set; }
		public SnapshotComponent Component { get; set; }

		protected TestExecutionEvent( SnapshotComponent component, int snapshotVersion )
		{
			SnapshotVersion = snapshotVersion;
			Component = component;
		}

		protected override string GetEventSummary()
		{
			// Example: DteName "Lib" at version 3 gives "Lib:SnapshotVersion=3".
			return string.Format( "{0}:SnapshotVersion={1}", Component.DteName, SnapshotVersion );
		}
	}

	public class TestExecutionStartedEvent : TestExecutionEvent
	{
		/// <summary>
		/// The given test list is stored by reference, not copied.
		/// </summary>
		public TestExecutionStartedEvent( SnapshotComponent component, IList<TestName> testsToExecute, int snapshotVersion, GridNodeId node, Guid taskId )
			: base( component, snapshotVersion )
		{
			TaskId = taskId;
			Tests = testsToExecute;
			GridNode = node;
		}

		public Guid TaskId { get; private set; }
		public IList<TestName> Tests { get; private set; }
		public GridNodeId GridNode { get; private set; }
	}

	/// <summary>
	/// Derives from RoutedEvent rather than TestExecutionEvent, so it carries no snapshot version.
	/// </summary>
	public class TestExecutionAbortedEvent : RoutedEvent
	{
		public TestExecutionAbortedEvent( SnapshotComponent component, IList<TestName> testsAborted, Guid taskId )
		{
			Component = component;
			TestsAborted = testsAborted;
			TaskId = taskId;
		}

		public Guid TaskId { get; private set; }

		public SnapshotComponent Component { get; private set; }
		public IList<TestName> TestsAborted { get; private set; }

		protected override string GetEventSummary()
		{
			// The summary joins the aborted test names with ", " between them.
			return TestsAborted.JoinAsStrings( ", " );
		}
	}

	public class TestExecutionCompletedEvent : TestExecutionEvent
	{
		/// <summary>
		/// Every argument is stored by reference. When TaskCompletionHandler publishes this event,
		/// the mapping data, Rdi structures and class-method data come from the task's
		/// TestTaskRetainedState.
		/// </summary>
		public TestExecutionCompletedEvent(
			SnapshotComponent component,
			IList<ComponentUniqueName> componentsInTestEnvironment,
			IList<ExecutedTest> testsExecuted,
			int snapshotVersion,
			DirectoryPath workspacePath,
			ComponentTestExecutionMap[] executionMaps,
			IDictionary<int, ComponentMappingData> mappingDataByComponentId,
            Dictionary<ComponentUniqueName, RdiComponentStructure> rdiStructures,
			IDictionary<MemberId, int> compiledMemberVersionsById,
			IDictionary<ComponentUniqueName, AssemblyClassMethodData> assemblyClassMethodDataByComponent,
			GridNodeId executedOnNode,
			Guid taskId,
			bool taskSucceeded )
			: base( component, snapshotVersion )
		{
			WorkspacePath = workspacePath;
			ExecutionMaps = executionMaps;
			Tests = testsExecuted;
			MappingDataByComponentId = mappingDataByComponentId;
			RdiStructures = rdiStructures;
			CompiledMemberVersionsById = compiledMemberVersionsById;
			ExecutedOnNode = executedOnNode;
			ComponentsInTestEnvironment = componentsInTestEnvironment;
			TaskId = taskId;
			TaskSucceeded = taskSucceeded;
			AssemblyClassMethodDataByComponent = assemblyClassMethodDataByComponent;
		}

		/// <summary>
		/// This is the task-level success flag, separate from the outcomes of the individual tests
		/// in Tests.
		/// </summary>
		public bool TaskSucceeded { get; private set; }
		public Guid TaskId { get; private set; }
		public IDictionary<ComponentUniqueName, AssemblyClassMethodData> AssemblyClassMethodDataByComponent { get; private set; }
		public IList<ComponentUniqueName> ComponentsInTestEnvironment { get; private set; }
		public DirectoryPath WorkspacePath { get; private set; }
		public IList<ExecutedTest> Tests { get; private set; }
		public ComponentTestExecutionMap[] ExecutionMaps { get; private set; }
		public IDictionary<int, ComponentMappingData> MappingDataByComponentId { get; private set; }
		public IDictionary<MemberId, int> CompiledMemberVersionsById { get; private set; }
		public GridNodeId ExecutedOnNode { get; private set; }
		public Dictionary<ComponentUniqueName, RdiComponentStructure> RdiStructures { get; private set; }
	}
}

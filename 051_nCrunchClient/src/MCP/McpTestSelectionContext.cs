/*
 * Keeps the engine session's current test selection in step with the model data store. The
 * constructor subscribes to model, snapshot, solution and shutdown events, and each of these
 * clears the selection. ValidateGraph also clears it when the store's objects have been replaced.
 * Every public entry point validates before using stored test IDs. Changed fires after each Set
 * and each clear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.Events;

namespace nCrunch.Client.MCP;

public class McpTestSelectionContext
{
	private readonly McpTestSelectionState _selection = new McpTestSelectionState();
	/// <summary>
	/// Holds the ordered object references seen at the last validation: the store, each component
	/// with its snapshot component, and each test with its discovery data.
	/// </summary>
	private object[] _graph;
	private Guid _snapshotId;
	/// <summary>
	/// This map is rebuilt only when the graph changes, and GetTestDetails uses it to turn stored
	/// IDs back into tests.
	/// </summary>
	private Dictionary<string, ModelTest> _testsById;

	public event Action Changed;

	public McpTestSelectionContext()
	{
		EventRouter.SubscribeTo<ComponentMemberUpdatedEvent>(_ => clearSelection());
		EventRouter.SubscribeTo<ComponentMemberAddedEvent>(_ => clearSelection());
		EventRouter.SubscribeTo<ComponentProjectFileUpdatedEvent>(_ => clearSelection());
		EventRouter.SubscribeTo<ComponentAssemblyReferenceUpdatedEvent>(_ => clearSelection());
		EventRouter.SubscribeTo<TestCriticalDiscoveryDataUpdatedEvent>(_ => clearSelection());
		EventRouter.SubscribeTo<SnapshotAddedEvent>(_ => clearSelection());
		EventRouter.SubscribeTo<DteSolutionClosedEvent>(_ => clearSelection());
		EventRouter.SubscribeTo<ShuttingDownEvent>(_ => clearSelection());
	}

	public McpTestSelection Set(McpTestSelector filter, bool allLoadedTests)
	{
		// Validating first clears a stale selection and refreshes _testsById before new IDs are
		// stored.
		ValidateGraph();
		var selection = _selection.Set(filter, allLoadedTests, ServiceLocator.Get<IModelDataStore>().AllTests);
		Changed?.Invoke();
		return selection;
	}

	public McpTestSelectionPage GetTestDetails(int startIndex, int maxCount)
	{
		ValidateGraph();
		return _selection.GetTestDetails(startIndex, maxCount, id => new McpTest(_testsById[id]));
	}

	public McpTestSelector CreateSelector()
	{
		// The deferred selector runs ValidateGraph when it resolves, so a graph change before then
		// clears the selection and makes resolution throw.
		return _selection.CreateSelector(ValidateGraph);
	}

	public void ValidateGraph()
	{
		var store = ServiceLocator.Get<IModelDataStore>();
		var graph = new List<object> { store };
		foreach (var component in store.GetAllComponents())
		{
			graph.Add(component);
			graph.Add(component.SnapshotComponent);
		}
		foreach (var test in store.AllTests)
		{
			graph.Add(test);
			graph.Add(test.DiscoveryData);
		}
		// The graph counts as changed on the first call, on a new snapshot ID or on a different
		// count. Otherwise the lists are compared by reference, so a replaced object with
		// identical content still counts as a change.
		var changedGraph = _graph is null || _snapshotId != store.SnapshotPersistentId || _graph.Length != graph.Count;
		if (!changedGraph)
		{
			for (var i = 0; i < graph.Count; i++)
			{
				if (!ReferenceEquals(_graph[i], graph[i]))
				{
					changedGraph = true;
					break;
				}
			}
		}
		if (!changedGraph)
			return;
		clearSelection();
		_graph = graph.ToArray();
		// ToDictionary throws if two tests share a UniqueId.
		_testsById = store.AllTests.ToDictionary(t => t.TestName.UniqueId, StringComparer.Ordinal);
		_snapshotId = store.SnapshotPersistentId;
	}

	private void clearSelection()
	{
		_selection.Clear();
		Changed?.Invoke();
	}
}

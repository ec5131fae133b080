/*
 * Collects the test and component additions, removals and updates made while an instance is alive,
 * and on disposal publishes at most one test event and one component event. The scope is held per
 * thread, so the static Register methods record only changes made on the thread that opened it and
 * do nothing when no scope is open. Each Register method moves an item between its three sets so
 * that it ends up in at most one of them.
 */
namespace nCrunch.Client.Model
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using nCrunch.Common;
	using nCrunch.Common.EventPiping;

	public class ModelDataUpdate : IDisposable
	{
		[ThreadStatic]
		private static ModelDataUpdate _currentUpdate;
		private readonly HashSet<ModelTest> _updatedTests = new HashSet<ModelTest>();
		private readonly HashSet<ModelTest> _addedTests = new HashSet<ModelTest>();
		private readonly HashSet<ModelTest> _removedTests = new HashSet<ModelTest>();
		private readonly HashSet<ModelComponent> _updatedComponents = new HashSet<ModelComponent>();
		private readonly HashSet<ModelComponent> _addedComponents = new HashSet<ModelComponent>();
		private readonly HashSet<ModelComponent> _removedComponents = new HashSet<ModelComponent>();

		public ModelDataUpdate()
		{
			// Only one scope per thread is allowed; constructing a second one before Dispose
			// throws.
			if (_currentUpdate != null)
				throw new ApplicationException("UI update is already in progress and nesting is not supported");

			_currentUpdate = this;
		}

		public void Dispose()
		{
			// Cleared first, so Register calls made by listeners during the publishes below are
			// ignored and a new scope can be opened on this thread.
			_currentUpdate = null;

			if (_updatedTests.Count > 0 || _addedTests.Count > 0 || _removedTests.Count > 0)
				EventRouter.Publish(new ModelEvents.TestDataUpdatedEvent(_updatedTests, _addedTests, _removedTests));

			// Updated components are made distinct by unique name and lose anything added or
			// removed; the added and removed sets are each reduced by the other.
			var updatedComponents = _updatedComponents
				.Distinct(new LambdaEqualityComparer<ModelComponent>(t => t.UniqueName))
				.Except(_addedComponents.Concat(_removedComponents)).ToArray();
			var addedComponents = _addedComponents.Except(_removedComponents).ToArray();
			var removedComponents = _removedComponents.Except(_addedComponents).ToArray();
			if (updatedComponents.Length > 0 || addedComponents.Length > 0 || removedComponents.Length > 0)
				EventRouter.Publish(new ModelEvents.ComponentDataUpdatedEvent(updatedComponents, addedComponents, removedComponents));
		}

		public static void RegisterTestUpdated(ModelTest test)
		{
			if (_currentUpdate == null)
				return;

			// An added or removed test is reported only as that and never also as updated:
			// registering a test as added and then as updated yields just one added entry.
			if (_currentUpdate._removedTests.Contains(test) || _currentUpdate._addedTests.Contains(test))
				return;

			_currentUpdate._updatedTests.Add(test);
		}

		public static void RegisterTestAdded(ModelTest test)
		{
			if (_currentUpdate == null)
				return;

			_currentUpdate._updatedTests.Remove(test);
			_currentUpdate._removedTests.Remove(test);
			_currentUpdate._addedTests.Add(test);
		}

		public static void RegisterTestRemoved(ModelTest test)
		{
			if (_currentUpdate == null)
				return;

			// Adding and then removing within one scope cancels out, so the test is reported in no
			// set.
			if (_currentUpdate._addedTests.Contains(test))
			{
				_currentUpdate._addedTests.Remove(test);
				_currentUpdate._updatedTests.Remove(test);
				return;
			}

			_currentUpdate._updatedTests.Remove(test);
			_currentUpdate._addedTests.Remove(test);
			_currentUpdate._removedTests.Add(test);
		}

		#region Components

		public static void RegisterComponentUpdated(ModelComponent component)
		{
			if (_currentUpdate == null)
				return;

			if (_currentUpdate._removedComponents.Contains(component) || _currentUpdate._addedComponents.Contains(component))
				return;
				
			_currentUpdate._updatedComponents.Add(component);
		}

		public static void RegisterComponentAdded(ModelComponent component)
		{
			if (_currentUpdate == null)
				return;

			_currentUpdate._updatedComponents.Remove(component);
			_currentUpdate._removedComponents.Remove(component);
			_currentUpdate._addedComponents.Add(component);
		}

		public static void RegisterComponentRemoved(ModelComponent component)
		{
			if (_currentUpdate == null)
				return;

			if (_currentUpdate._addedComponents.Contains(component))
			{
				_currentUpdate._addedComponents.Remove(component);
				_currentUpdate._updatedComponents.Remove(component);
				return;
			}

			_currentUpdate._updatedComponents.Remove(component);
			_currentUpdate._addedComponents.Remove(component);
			_currentUpdate._removedComponents.Add(component);
		}

		#endregion
	}
}

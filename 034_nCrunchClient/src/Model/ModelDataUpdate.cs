/*
 * Batches model change notifications on the current thread into one pair of events. Constructing a
 * ModelDataUpdate opens the batch. While it is open, the static Register methods called by
 * ModelDataStore sort tests and components into added, removed and updated sets. Dispose closes
 * the batch and publishes a TestDataUpdatedEvent and a ComponentDataUpdatedEvent when there is
 * anything to report. The Register methods reconcile repeated changes to the same object, so each
 * object ends up in at most one set. Because Dispose ends the batch, a using block around a group
 * of store changes bounds one batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Client.Model.ModelEvents;

namespace nCrunch.Client.Model
{
    public class ModelDataUpdate : IDisposable
    {
        /// <summary>
        /// Allows one open update per thread; Register calls from a thread with no open update are
        /// ignored.
        /// </summary>
        [ThreadStatic]
        private static ModelDataUpdate _currentUpdate;

        private readonly HashSet<ModelTest> _updatedTests = new HashSet<ModelTest>();
        private readonly HashSet<ModelTest> _addedTests = new HashSet<ModelTest>();
        private readonly HashSet<ModelTest> _removedTests = new HashSet<ModelTest>();

        private readonly HashSet<ModelComponent> _updatedComponents = new HashSet<ModelComponent>();
        private readonly HashSet<ModelComponent> _addedComponents = new HashSet<ModelComponent>();
        private readonly HashSet<ModelComponent> _removedComponents = new HashSet<ModelComponent>();

        /// <summary>
        /// Opening a second update on the same thread before the first is disposed throws
        /// ApplicationException.
        /// </summary>
        public ModelDataUpdate()
        {
            if (_currentUpdate != null)
                throw new ApplicationException("UI update is already in progress and nesting is not supported");

            _currentUpdate = this;
        }

        public void Dispose()
        {
            // Cleared first, so Register calls made after this point are ignored and a new update
            // can be opened on this thread.
            _currentUpdate = null;

            if (_updatedTests.Count > 0 || _addedTests.Count > 0 || _removedTests.Count > 0)
                EventRouter.Publish(new TestDataUpdatedEvent(_updatedTests, _addedTests, _removedTests));

            // Updated components are reduced to one per UniqueName, and any that were added or
            // removed in this batch are left out.
            var allUpdatedComponents = _updatedComponents
                .Distinct(new LambdaEqualityComparer<ModelComponent>(t => t.UniqueName))
                .Except(_addedComponents.Concat(_removedComponents)).ToArray();

            // For example, a component added and then removed in one batch was already dropped by
            // RegisterComponentRemoved, while one removed and then added is reported only as
            // added.
            var filteredAddedComponents = _addedComponents.Except(_removedComponents).ToArray();
            var filteredRemovedComponents = _removedComponents.Except(_addedComponents).ToArray();

            if (allUpdatedComponents.Length > 0 || filteredAddedComponents.Length > 0 || filteredRemovedComponents.Length > 0)
                EventRouter.Publish(new ComponentDataUpdatedEvent(allUpdatedComponents, filteredAddedComponents, filteredRemovedComponents));
        }

        /// <summary>
        /// An update to a test already added or removed in this batch is absorbed into that change.
        /// </summary>
        public static void RegisterTestUpdated(ModelTest test)
        {
            if (_currentUpdate == null)
                return;

            if (_currentUpdate._removedTests.Contains(test) || _currentUpdate._addedTests.Contains(test))
                return;

            _currentUpdate._updatedTests.Add(test);
        }

        /// <summary>
        /// Adding wins over an earlier update or removal, so remove-then-add is reported as an
        /// addition.
        /// </summary>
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

            // Removing a test added in the same batch cancels both changes, so nothing is reported
            // for it.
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

        /// <summary>
        /// Components follow the same reconciliation rules as the test methods above.
        /// </summary>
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
    }
}

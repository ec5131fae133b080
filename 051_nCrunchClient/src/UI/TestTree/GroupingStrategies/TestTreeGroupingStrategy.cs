/*
 * The base for the strategies that group tests into tree rows. Subclasses place each test through
 * AddOrUpdateTest; this base supplies project, fixture and test row creation, and removal of
 * components and tests. When the last child of a row is removed, the parent is removed as well,
 * unless it is a project row that the filter still keeps. Rows that may have changed, meaning
 * every ancestor of a touched row, are gathered in a caller-supplied set so they can be refreshed
 * afterwards.
 */
using nCrunch.Client.Model;
using nCrunch.Client.UI.TestTree.TreeRows;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.TestExecution;
using System.Collections.Generic;

namespace nCrunch.Client.UI.TestTree.GroupingStrategies
{
	public abstract class TestTreeGroupingStrategy
	{
		private IModelDataStore _dataStore;

		public abstract void AddOrUpdateTest(ModelTest test, TestDiscoveryData previousTestDiscoveryData, TreeGridRowCollection rowSet, TestTreeDataFilter filter, HashSet<TestTreeRow> potentiallyChangedParents, List<TestTreeRow> newOrUpdatedRows);
		public TestTreeRow AddComponent(ModelComponent component, TreeGridRowCollection rowSet, TestTreeDataFilter filter)
		{
			if (ComponentShouldExistInTree(component, filter))
				return CreateProjectRow(rowSet, component);

			return null;
		}

		public void RemoveComponent(ModelComponent removedComponent, TreeGridRowCollection rows)
		{
			// Project rows are looked up by the lower-cased unique name of the component.
			var rowId = removedComponent.SnapshotComponent.UniqueName.ToString().ToLower();
			if (rows.GetRowById(rowId) != null)
				rows.RemoveRow(rowId);
		}

		public virtual void IdentifyPotentiallyChangedRowsForFixture(ModelTest fixture, TreeGridRowCollection rowSet, HashSet<TestTreeRow> potentiallyChangedParents)
		{
			// The fixture row is found by the fixture's unique id; if there is no row, nothing is
			// recorded.
			var row = (TestTreeRow)rowSet.GetRowById(fixture.TestName.UniqueId);
			if (row != null)
			{
				potentiallyChangedParents.Add(row);
				IdentifyPotentiallyChangedParents(row, potentiallyChangedParents);
			}
		}

		public virtual void RemoveTest(TestName testName, TestDiscoveryData testDiscoveryData, TreeGridRowCollection rowSet, TestTreeDataFilter filter, HashSet<TestTreeRow> potentiallyChangedParents)
		{
			var row = rowSet.GetRowById(testName.UniqueId);
			if (row != null)
				RemoveRow((TestTreeRow)row, rowSet, filter, potentiallyChangedParents);
		}

		protected void IdentifyPotentiallyChangedParents(TestTreeRow row, HashSet<TestTreeRow> potentiallyChangedParents)
		{
			// Callers can pass null to skip tracking parents.
			if (potentiallyChangedParents == null)
				return;

			// Adds every ancestor, up to the root row, not just the direct parent.
			while (row.Parent != null)
			{
				var parentRow = (TestTreeRow)row.Parent;
				potentiallyChangedParents.Add(parentRow);
				row = parentRow;
			}
		}

		protected void RemoveRow(TestTreeRow row, TreeGridRowCollection rowSet, TestTreeDataFilter filter, HashSet<TestTreeRow> potentiallyChangedParents)
		{
			// The parent is read before removal, because the removed row can no longer lead to it.
			var parent = row.Parent;
			rowSet.RemoveRow(row.Id);

			if (parent != null && parent.ChildRows.Count == 0)
			{
				// Empty non-project parents are always removed; an empty project row stays only if
				// the component should still appear. The recursion then carries on up the tree.
				if (!(parent is ProjectRow) || !ComponentShouldExistInTree(((ProjectRow)parent).ModelComponent, filter))
				{
					RemoveRow((TestTreeRow)parent, rowSet, filter, potentiallyChangedParents);
					// The ancestors of the removed parent are recorded by the recursive call, so
					// this call records none.
					return;
				}
			}

			IdentifyPotentiallyChangedParents(row, potentiallyChangedParents);
		}

		public bool ComponentShouldExistInTree(ModelComponent component, TestTreeDataFilter filter)
		{
			// In failures-only mode a component is hidden only when it has a snapshot with no load
			// errors and its build has not failed; a component with no snapshot goes on to the
			// filter.
			if (ProjectFailuresOnly && !component.HasFailedBuild && component.SnapshotComponent != null && component.SnapshotComponent.LoadErrors.Count == 0)
				return false;

			return filter.FilterComponent(component);
		}

		protected abstract bool ProjectFailuresOnly { get; }

		protected IModelDataStore DataStore
		{
			get 
			{
				// The data store is looked up from the service locator on first use and cached.
				if (_dataStore == null) 
					_dataStore = ServiceLocator.Get<IModelDataStore>();
				return _dataStore;
			}
		}

		protected TestTreeRow CreateProjectRow(TreeGridRowCollection rowSet, ModelComponent component)
		{
			var projectRow = new ProjectRow(component);
			rowSet.AddOrReplaceRow(projectRow);
			return projectRow;
		}

		protected TestTreeRow EnsureFixtureRowExists(ModelTest test, TestTreeRow parentRow, TreeGridRowCollection rowSet)
		{
			var fixtureName = test.TestName.TestFixtureName.UniqueId;

			// Fixture rows are keyed by the fixture's unique id, so tests in the same fixture
			// share one row.
			var row = (TestTreeRow)rowSet.GetRowById(fixtureName);
			if (row == null)
			{
				row = new FixtureRow(DataStore.GetTest(test.TestName.TestFixtureName), parentRow, fixtureName, true);
				rowSet.AddOrReplaceRow(row);
			}
			return row;
		}

		protected void CreateTestRow(ModelTest test, TestTreeRow parentRow, TreeGridRowCollection rowSet, HashSet<TestTreeRow> potentiallyChangedParents, List<TestTreeRow> newOrUpdatedRows)
		{
			string testName = test.TestName.UniqueId;

			var newRow = new TestRow(test, parentRow,testName, false);
			rowSet.AddOrReplaceRow(newRow);
			IdentifyPotentiallyChangedParents(newRow, potentiallyChangedParents);
			// New test rows are added to the caller's list so it can process them later.
			newOrUpdatedRows.Add(newRow);
		}
	}
}

/*
 * Keeps the client-side model of tests, components and their code and content members in in-memory
 * dictionaries, with secondary indexes by fixture and by file path. Adding or removing a test or
 * component also notifies ModelDataUpdate, which records the change only while an update scope is
 * open on the current thread; Clear instead publishes its removal events directly. The resolve
 * methods turn test names, component names, namespaces or categories into ModelTest instances and
 * drop names the store does not hold.
 */
namespace nCrunch.Client.Model
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using nCrunch.Client.Model.CodeCoverage;
	using nCrunch.Common;
	using nCrunch.Common.Containers;
	using nCrunch.Common.EventPiping;
	using nCrunch.Common.IO;
	using nCrunch.Core;
	using nCrunch.TestExecution;

	public partial class ModelDataStore : IModelDataStore
	{
		public CoverageDatabase CoverageDatabase { get; set; }
		public Guid SnapshotPersistentId { get; set; }

		private readonly IDictionary<TestName, ModelTest> _modelTestById = new Dictionary<TestName, ModelTest>();
		/// <summary>
		/// Maps a fixture's name to its child tests; fixture tests themselves are never put in
		/// these sets.
		/// </summary>
		private readonly IDictionary<TestName, HashSet<ModelTest>> _testIdsByFixtureId = new Dictionary<TestName, HashSet<ModelTest>>();
		private readonly IDictionary<ComponentUniqueName, ModelComponent> _componentsByUniqueName = new Dictionary<ComponentUniqueName, ModelComponent>();
		private readonly IDictionary<MemberId, ModelCodeMember> _codeMembersById = new Dictionary<MemberId, ModelCodeMember>();
		private readonly IDictionary<MemberId, ModelContentMember> _contentMembersById = new Dictionary<MemberId, ModelContentMember>();
		private readonly DistinctListDictionary<FilePath, ModelCodeMember> _codeMembersByFilePath = new DistinctListDictionary<FilePath, ModelCodeMember>();
		private readonly DistinctListDictionary<FilePath, ModelContentMember> _contentMembersByFilePath = new DistinctListDictionary<FilePath, ModelContentMember>();

		public void AddTest(ModelTest test)
		{
			// Reset first so a test added again after removal is live again; Dictionary.Add throws
			// on a duplicate name before any index or notification is touched.
			test.IsRemoved = false;
			_modelTestById.Add(test.TestName, test);
			if (!test.TestName.IsFixtureTest)
			{
				// The per-fixture set is created on the first child test of each fixture.
				var tests = _testIdsByFixtureId.TryGet(test.TestName.TestFixtureName);
				if (tests == null)
				{
					tests = new HashSet<ModelTest>();
					_testIdsByFixtureId[test.TestName.TestFixtureName] = tests;
				}
				tests.Add(test);
			}
			ModelDataUpdate.RegisterTestAdded(test);
		}

		public void RemoveTest(TestName test)
		{
			var modelTest = _modelTestById.TryGet(test);
			// An unknown name does nothing and raises no notification.
			if (modelTest != null)
			{
				// Only non-fixture tests were indexed by fixture, matching AddTest.
				if (!test.IsFixtureTest)
				{
					var tests = _testIdsByFixtureId.TryGet(test.TestFixtureName);
					tests?.Remove(modelTest);
				}
				modelTest.IsRemoved = true;
				_modelTestById.Remove(test);
				ModelDataUpdate.RegisterTestRemoved(modelTest);
			}
		}

		public void Clear()
		{
			// Disposes each test's trace output, skipping tests that have no execution output.
			foreach (ModelTest value in _modelTestById.Values)
			{
				value.ExecutionOutput?.TraceOutput.Dispose();
			}

			foreach (ModelTest value in _modelTestById.Values)
				value.IsRemoved = true;

			// The snapshots must be taken before the clears below, which would otherwise leave
			// them empty.
			var removedTests = _modelTestById.Values.ToHashSet();
			var removedComponents = _componentsByUniqueName.Values.ToArray();

			_modelTestById.Clear();
			_testIdsByFixtureId.Clear();
			_componentsByUniqueName.Clear();
			_codeMembersByFilePath.Clear();
			_contentMembersByFilePath.Clear();
			_codeMembersById.Clear();
			_contentMembersById.Clear();

			// Published straight to EventRouter rather than through ModelDataUpdate, with null for
			// the updated and added sets, so listeners get the removals even when no update scope
			// is open.
			EventRouter.Publish(new ModelEvents.TestDataUpdatedEvent(null, null, removedTests));
			EventRouter.Publish(new ModelEvents.ComponentDataUpdatedEvent(null, null, removedComponents));
		}

		public bool CheckTestHasBeenRun(TestName testName)
		{
			ModelTest test;
			return _modelTestById.TryGetValue(testName, out test) && test.HasRun;
		}

		public bool CheckTestIsPinned(TestName testName)
		{
			// Requires the test to be in the store, since GetTest yields null for an unknown name.
			return GetTest(testName).IsPinned;
		}

		public bool CheckTestFixtureIsAtomic(TestName testName)
		{
			return GetTest(testName).DiscoveryData.FixtureIsAtomic;
		}

		public ModelTest[] ResolveTestsWithCloning(IList<TestName> testsToResolve)
		{
			// Unknown names are skipped and input order is kept; each result comes from Clone()
			// rather than being the stored instance.
			return testsToResolve.Select(t => _modelTestById.TryGet(t)).Where(t => t != null).Select(t => t.Clone()).ToArray();
		}

		public ModelTest[] ResolveTests(IList<TestName> testsToResolve)
		{
			return testsToResolve.Select(t => _modelTestById.TryGet(t)).Where(t => t != null).ToArray();
		}

		public ModelTest[] ResolveTests(IList<SimplifiedTest> testsToResolve)
		{
			return ResolveTests(testsToResolve.Select(t => t.TestName).ToArray());
		}

		/// <summary>
		/// Yields the tests that one object stands for: a test name, a component name, a
		/// UINamespace or a UICategory, while any other object yields nothing. Explicit tests are
		/// skipped unless resolveExplicitTests is set.
		/// </summary>
		private IEnumerable<ModelTest> resolveAllTests(object obj, bool includeFixtures, bool resolveExplicitTests)
		{
			if (obj is TestName)
			{
				var testId = (TestName)obj;
				if (testId.IsFixtureTest)
				{
					// The fixture test itself comes first only when asked for; GetTest may yield
					// null here, and the caller filters that out.
					if (includeFixtures)
						yield return GetTest(testId);

					foreach (ModelTest test in GetAllTestsForFixture(testId))
					{
						if (resolveExplicitTests || !test.DiscoveryData.IsExplicit)
							yield return test;
					}
				}
				else
				{
					// A plain test name is yielded even if the test is explicit.
					yield return GetTest(testId);
				}
			}

			if (obj is ComponentUniqueName)
			{
				var uniqueName = (ComponentUniqueName)obj;
				foreach (var test in GetAllTestsForComponent(uniqueName))
				{
					if (resolveExplicitTests || !test.DiscoveryData.IsExplicit)
						yield return test;
				}
			}

			if (obj is UINamespace)
			{
				var uiNamespace = (UINamespace) obj;
				var nameSpace = uiNamespace.Namespace;

				foreach (ModelTest test in AllTests)
				{
					if (uiNamespace.ContainsTest(test))
					{
						if (resolveExplicitTests || !test.DiscoveryData.IsExplicit)
							yield return test;
					}
				}
			}

			if (obj is UICategory)
			{
				var uiCategory = (UICategory) obj;
				var category = uiCategory.Category;

				foreach (ModelTest test in AllTests)
				{
					// A null category selects the tests that have no categories at all.
					if (test.DiscoveryData.Categories.Contains(category) || (category == null && test.DiscoveryData.Categories.Length == 0))
					{
						if (resolveExplicitTests || !test.DiscoveryData.IsExplicit)
							yield return test;
					}
				}
			}
		}

		public IList<ModelTest> ResolveFlattenedTestsFromObjects(IList<object> objects, bool includeFixtures, bool resolveExplicitTests)
		{
			// Results are joined per object in input order, so a test reached through two objects
			// appears twice, and nulls from unknown names are dropped.
			return objects.SelectMany(o => resolveAllTests(o, includeFixtures, resolveExplicitTests)).WhereNotNull().ToList();
		}

		public ICollection<ModelTest> AllTests => _modelTestById.Values;

		public IList<ModelTest> GetAllTestsForFixture(TestName testFixtureName)
		{
			var tests = _testIdsByFixtureId.TryGet(testFixtureName);
			if (tests == null)
				return new ModelTest[0];

			// Returns a new array, so a caller iterating it is not disturbed by later AddTest or
			// RemoveTest calls.
			return tests.ToArray();
		}

		public IList<ModelTest> GetAllTestsForComponent(ModelComponent component)
		{
			// These component lookups scan every test, so their cost grows with the total test
			// count.
			return _modelTestById.Values.Where(t => t.ModelComponent == component).ToList();
		}

		public IList<ModelTest> GetAllTestsForComponent(SnapshotComponent component)
		{
			return _modelTestById.Values.Where(t => t.SnapshotComponent == component).ToList();
		}

		public IList<ModelTest> GetAllTestsForComponent(ComponentUniqueName componentUniqueName)
		{
			return _modelTestById.Values.Where(t => t.SnapshotComponent.UniqueName == componentUniqueName).ToList();
		}

		public IList<ModelComponent> GetAllComponents()
		{
			return _componentsByUniqueName.Values.ToList();
		}

		public ModelComponent GetModelComponent(ComponentUniqueName uniqueName)
		{
			return _componentsByUniqueName.TryGet(uniqueName);
		}

		public void AddComponent(ModelComponent component)
		{
			// A duplicate unique name throws here, before the component or any of its members is
			// indexed.
			_componentsByUniqueName.Add(component.UniqueName, component);

			ModelDataUpdate.RegisterComponentAdded(component);

			// Members are stored by id through the indexer, so a member whose id is already
			// present replaces the earlier entry.
			foreach (ModelCodeMember member in component.CodeMembers)
			{
				_codeMembersById[member.Id] = member;
				_codeMembersByFilePath.Add(member.CodeMember.FilePath, member);
			}
			foreach (ModelContentMember member in component.ContentMembers)
			{
				_contentMembersById[member.Id] = member;
				_contentMembersByFilePath.Add(member.ContentMember.FilePath, member);
			}
		}

		public void RemoveComponent(ComponentUniqueName uniqueName)
		{
			var modelComponent = _componentsByUniqueName.TryGet(uniqueName);
			// An unknown name returns without any notification.
			if (modelComponent == null)
				return;

			_componentsByUniqueName.Remove(uniqueName);

			ModelDataUpdate.RegisterComponentRemoved(modelComponent);

			foreach (ModelCodeMember member in modelComponent.CodeMembers)
			{
				_codeMembersById.Remove(member.Id);
				_codeMembersByFilePath.Remove(member.FilePath, member);
			}
			foreach (ModelContentMember member in modelComponent.ContentMembers)
			{
				_contentMembersById.Remove(member.Id);
				_contentMembersByFilePath.Remove(member.ContentMember.FilePath, member);
			}
		}

		public ModelTest GetTest(TestName testName)
		{
			return _modelTestById.TryGet(testName);
		}

		public ModelCodeMember GetCodeMemberById(MemberId codeMemberId)
		{
			ModelCodeMember member;
			return _codeMembersById.TryGetValue(codeMemberId, out member) ? member : null;
		}

		public ModelContentMember GetContentMemberById(MemberId contentMemberId)
		{
			ModelContentMember member;
			return _contentMembersById.TryGetValue(contentMemberId, out member) ? member : null;
		}

		public IEnumerable<ModelCodeMember> GetCodeMembersByFilePath(FilePath filePath)
		{
			return _codeMembersByFilePath.Get(filePath);
		}

		public IEnumerable<ModelContentMember> GetContentMembersByFilePath(FilePath filePath)
		{
			return _contentMembersByFilePath.Get(filePath);
		}
	}
}

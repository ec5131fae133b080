/*
 * Holds the client's in-memory model of tests, components and their code and content members,
 * indexed in several dictionaries so they can be looked up by test name, fixture, component unique
 * name, member id or file path. The add and remove methods keep these indexes in step and report
 * each change to ModelDataUpdate, which records it only while an update is open on the calling
 * thread. The resolve methods turn test names, component names, and namespace or category nodes
 * into lists of stored ModelTest instances, skipping names that are not present. Clear empties
 * every index and publishes test and component update events directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model.CodeCoverage;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Core;
using nCrunch.Core.ProjectItems;
using nCrunch.TestExecution;

namespace nCrunch.Client.Model
{
    public partial class ModelDataStore : IModelDataStore
    {
        /// <summary>
        /// Primary index of every stored test, fixture tests included, keyed by its TestName;
        /// AllTests and the resolve methods read from here.
        /// </summary>
        private readonly IDictionary<TestName, ModelTest> _modelTestById = new Dictionary<TestName, ModelTest>();
        /// <summary>
        /// Groups non-fixture tests under their fixture's TestFixtureName; fixture tests themselves
        /// are never put in a set. A set is created on first use and is not dropped when it becomes
        /// empty.
        /// </summary>
        private readonly IDictionary<TestName, HashSet<ModelTest>> _testIdsByFixtureId = new Dictionary<TestName, HashSet<ModelTest>>();
        private readonly IDictionary<ComponentUniqueName, ModelComponent> _componentsByUniqueName = new Dictionary<ComponentUniqueName, ModelComponent>();
        /// <summary>
        /// Member indexes are filled from a component's members in AddComponent and emptied in
        /// RemoveComponent; ids are written with the indexer, so a later member with the same id
        /// replaces the earlier one.
        /// </summary>
        private readonly IDictionary<MemberId, ModelCodeMember> _codeMembersById = new Dictionary<MemberId, ModelCodeMember>();
        private readonly IDictionary<MemberId, ModelContentMember> _contentMembersById = new Dictionary<MemberId, ModelContentMember>();
        /// <summary>
        /// File-path indexes allow several members per path and are read by
        /// GetCodeMembersByFilePath and GetContentMembersByFilePath.
        /// </summary>
        private readonly DistinctListDictionary<FilePath, ModelCodeMember> _codeMembersByFilePath = new DistinctListDictionary<FilePath, ModelCodeMember>();
        private readonly DistinctListDictionary<FilePath, ModelContentMember> _contentMembersByFilePath = new DistinctListDictionary<FilePath, ModelContentMember>();

        public CoverageDatabase CoverageDatabase { get; set; }
        public Guid SnapshotPersistentId { get; set; }

        /// <summary>
        /// Marks the test live again, stores it and, for a non-fixture test, adds it to its
        /// fixture's set. Dictionary.Add throws ArgumentException if a test with the same TestName
        /// is already stored, so a test must be removed before it is re-added.
        /// </summary>
        public void AddTest(ModelTest test)
        {
            test.IsRemoved = false;
            _modelTestById.Add(test.TestName, test);

	    if (!test.TestName.IsFixtureTest)
	    {
		    var fixtureTests = _testIdsByFixtureId.TryGet( test.TestName.TestFixtureName );

		    if ( fixtureTests == null )
		    {
			    // The first test seen for a fixture creates its set; for example, adding A.T1 and
			    // then A.T2 yields one set for A holding both.
			    fixtureTests = new HashSet<ModelTest>();
			    _testIdsByFixtureId[test.TestName.TestFixtureName] = fixtureTests;
		    }

		    fixtureTests.Add( test );
	    }

            // Recorded only when a ModelDataUpdate is open on this thread; otherwise nothing is
            // published for this addition.
            ModelDataUpdate.RegisterTestAdded(test);
        }

        /// <summary>
        /// Unknown names are ignored. The stored instance is flagged IsRemoved before it leaves the
        /// indexes, so code still holding the object can tell that it is gone.
        /// </summary>
        public void RemoveTest(TestName test)
        {
            var modelTest = _modelTestById.TryGet(test);
            if (modelTest == null)
                return;

            if (!test.IsFixtureTest)
            {
                var fixtureTests = _testIdsByFixtureId.TryGet(test.TestFixtureName);
               
                if (fixtureTests != null)
                {
                     fixtureTests.Remove(modelTest);                    
                }
            }

            modelTest.IsRemoved = true;           
            _modelTestById.Remove(test);
            ModelDataUpdate.RegisterTestRemoved(modelTest);
        }

        /// <summary>
        /// Each test's trace output is disposed and every test is flagged IsRemoved before the
        /// indexes are emptied, because afterwards the instances can no longer be reached through
        /// the store.
        /// </summary>
        public void Clear()
        {
            foreach (var test in _modelTestById.Values)
                if (test.ExecutionOutput != null)
                    test.ExecutionOutput.TraceOutput.Dispose();

            foreach (var t in _modelTestById.Values)
                t.IsRemoved = true;

            _modelTestById.Clear();
            _testIdsByFixtureId.Clear();
            _componentsByUniqueName.Clear();

            _codeMembersByFilePath.Clear();
            _contentMembersByFilePath.Clear();
            _codeMembersById.Clear();
            _contentMembersById.Clear();

            // Events are published directly rather than through ModelDataUpdate, and the
            // collections passed are built from the now-empty indexes.
            EventRouter.Publish(new TestDataUpdatedEvent(null, null, _modelTestById.Values.ToHashSet()));
            EventRouter.Publish(new ComponentDataUpdatedEvent(null, null, _componentsByUniqueName.Values.ToArray()));
        }

        /// <summary>
        /// Returns false both for a stored test that has not run and for a name that is not stored.
        /// </summary>
        public bool CheckTestHasBeenRun(TestName testName)
        {
            ModelTest test;
            return _modelTestById.TryGetValue(testName, out test) && test.HasRun;
        }

        public bool CheckTestIsPinned(TestName testName)
        {
            return GetTest(testName).IsPinned;
        }

        public bool CheckTestFixtureIsAtomic(TestName testName)
        {
            return GetTest(testName).DiscoveryData.FixtureIsAtomic;
        }

        /// <summary>
        /// Names with no stored test are dropped, so the result may be shorter than the input; each
        /// returned item is the result of Clone on the stored test, not the stored instance.
        /// </summary>
        public ModelTest[] ResolveTestsWithCloning(IList<TestName> testsToResolve)
        {
            return
                testsToResolve.Select(t => _modelTestById.TryGet(t))
                  .Where(t => t != null)
                  .Select(t => t.Clone())
                  .ToArray();
        }

        /// <summary>
        /// Uses the same lookup as ResolveTestsWithCloning but returns the stored instances
        /// themselves.
        /// </summary>
        public ModelTest[] ResolveTests(IList<TestName> testsToResolve)
        {
            return
                testsToResolve.Select(t => _modelTestById.TryGet(t))
                    .Where(t => t != null)
                    .ToArray();
        }

        public ModelTest[] ResolveTests(IList<SimplifiedTest> testsToResolve)
        {
            return ResolveTests(testsToResolve.Select(t => t.TestName).ToArray());
        }

        /// <summary>
        /// Expands one selection object by its runtime type: a TestName, a ComponentUniqueName, a
        /// UINamespace or a UICategory; any other object yields nothing. Explicit tests are skipped
        /// unless resolveExplicitTests is set, except when a single non-fixture TestName is asked
        /// for directly.
        /// </summary>
        private IEnumerable<ModelTest> resolveAllTests(object obj, bool includeFixtures, bool resolveExplicitTests)
        {
            var testName = obj as TestName;
            if (testName != null)
            {
                if (testName.IsFixtureTest)
                {
                    // The fixture itself is returned only on request; GetTest yields null for an
                    // unknown fixture, and the caller filters that null out.
                    if (includeFixtures)
                        yield return GetTest(testName);

                    foreach (var test in GetAllTestsForFixture(testName))
                    {
                        if (!resolveExplicitTests && test.DiscoveryData.IsExplicit)
                            continue;

                        yield return test;
                    }
                }
                else
                {
                    yield return GetTest(testName);
                }

                yield break;
            }

            var uniqueName = obj as ComponentUniqueName;
            if (uniqueName != null)
            {
                foreach (var test in GetAllTestsForComponent(uniqueName))
                {
                    if (!resolveExplicitTests && test.DiscoveryData.IsExplicit)
                        continue;

                    yield return test;
                }

                yield break;
            }

            var uiNamespace = obj as UINamespace;
            if (uiNamespace != null)
            {
                string ns = uiNamespace.Namespace;
                foreach (var item in AllTests)
                {
                    if (uiNamespace.ContainsTest(item) && (resolveExplicitTests || !item.DiscoveryData.IsExplicit))
                    {
                        yield return item;
                    }
                }

                yield break;
            }

            var uiCategory = obj as UICategory;
            if (uiCategory != null)
            {
                string category = uiCategory.Category;
                foreach (var item in AllTests)
                {
                    // A null category selects tests that have no categories at all; for example, a
                    // test with an empty Categories array is included for null but not for any
                    // named category.
                    if ((item.DiscoveryData.Categories.Contains(category) || (category == null && item.DiscoveryData.Categories.Length == 0)) &&
                       (resolveExplicitTests || !item.DiscoveryData.IsExplicit))
                    {
                        yield return item;
                    }
                }
                yield break;
            }
        }

        /// <summary>
        /// Results are concatenated in input order without removing duplicates, so overlapping
        /// selections, such as a fixture and one of its tests, can return the same test twice.
        /// </summary>
        public IList<ModelTest> ResolveFlattenedTestsFromObjects(IList<object> objects, bool includeFixtures, bool resolveExplicitTests)
        {
            return objects.SelectMany(o => resolveAllTests(o, includeFixtures, resolveExplicitTests)).WhereNotNull().ToList();
        }

        /// <summary>
        /// Live view over the primary index; adding or removing tests while enumerating it makes
        /// the enumeration fail.
        /// </summary>
        public ICollection<ModelTest> AllTests => _modelTestById.Values;

        /// <summary>
        /// Returns a fresh array copy of the fixture's set, or an empty array when the fixture has
        /// no entry, so callers can change the store while iterating the result.
        /// </summary>
        public IList<ModelTest> GetAllTestsForFixture(TestName testFixtureName)
        {
	        var tests = _testIdsByFixtureId.TryGet( testFixtureName );

	        if ( tests == null )
		        return new ModelTest[ 0 ];

	        return tests.ToArray();
        }

        /// <summary>
        /// Each component overload scans every stored test, so its cost grows with the total test
        /// count rather than with the component's size.
        /// </summary>
        public IList<ModelTest> GetAllTestsForComponent(ModelComponent component)
        {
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

        /// <summary>
        /// Dictionary.Add throws if the unique name is already present. The component is reported
        /// before its members are indexed, and each code and content member is added to both its id
        /// index and its file-path index.
        /// </summary>
        public void AddComponent(ModelComponent component)
        {
            _componentsByUniqueName.Add(component.UniqueName, component);

            ModelDataUpdate.RegisterComponentAdded(component);

            foreach (var codeMember in component.CodeMembers)
            {
                _codeMembersById[codeMember.Id] = codeMember;
                _codeMembersByFilePath.Add(codeMember.CodeMember.FilePath, codeMember);
            }

            foreach (var contentMember in component.ContentMembers)
            {
                _contentMembersById[contentMember.Id] = contentMember;
                _contentMembersByFilePath.Add(contentMember.ContentMember.FilePath, contentMember);
            }
        }

        /// <summary>
        /// Unknown names are ignored. Members are taken out of the id and file-path indexes using
        /// the component's own member lists.
        /// </summary>
        public void RemoveComponent(ComponentUniqueName uniqueName)
        {
            var component = _componentsByUniqueName.TryGet(uniqueName);
            if (component == null)
                return;

            _componentsByUniqueName.Remove(uniqueName);

            ModelDataUpdate.RegisterComponentRemoved(component);

            foreach (var codeMember in component.CodeMembers)
            {
                _codeMembersById.Remove(codeMember.Id);
                _codeMembersByFilePath.Remove(codeMember.FilePath, codeMember);
            }

            foreach (var contentMember in component.ContentMembers)
            {
                _contentMembersById.Remove(contentMember.Id);
                _contentMembersByFilePath.Remove(contentMember.ContentMember.FilePath, contentMember);
            }
        }

        /// <summary>
        /// Returns null when the name is not stored.
        /// </summary>
        public ModelTest GetTest(TestName testName)
        {
            return _modelTestById.TryGet(testName);
        }

        /// <summary>
        /// Returns null when no member with this id is indexed.
        /// </summary>
        public ModelCodeMember GetCodeMemberById(MemberId codeMemberId)
        {
            ModelCodeMember codeMember;
            return _codeMembersById.TryGetValue(codeMemberId, out codeMember) ? codeMember : null;
        }

        public ModelContentMember GetContentMemberById(MemberId contentMemberId)
        {
            ModelContentMember contentMember;
            return _contentMembersById.TryGetValue(contentMemberId, out contentMember) ? contentMember : null;
        }

        /// <summary>
        /// Yields whatever members AddComponent indexed under this path.
        /// </summary>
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

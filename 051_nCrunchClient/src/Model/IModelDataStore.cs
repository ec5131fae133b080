/*
 * Central store of the client model. It holds tests looked up by TestName and components looked up
 * by ComponentUniqueName, and it finds code and content members by MemberId or file path. Callers
 * add and remove tests and components, and query whether a test has run, is pinned, or belongs to
 * an atomic fixture. Lists of names, simplified tests or arbitrary objects are resolved to model
 * tests. The store also carries the coverage database and the snapshot's persistent id.
 */
using System;
using System.Collections.Generic;
using nCrunch.Client.Model.CodeCoverage;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Core;
using nCrunch.TestExecution;

namespace nCrunch.Client.Model
{
    public interface IModelDataStore
    {
        void AddTest(ModelTest test);
        void AddComponent(ModelComponent component);
        void RemoveTest(TestName test);
        void Clear();
        bool CheckTestHasBeenRun(TestName testName);
        bool CheckTestIsPinned(TestName testName);
        bool CheckTestFixtureIsAtomic(TestName testName);
        ModelTest[] ResolveTestsWithCloning(IList<TestName> testsToResolve);
        ModelTest[] ResolveTests(IList<TestName> testsToResolve);
        ModelTest[] ResolveTests(IList<SimplifiedTest> testsToResolve);
        /// <summary>
        /// Both flags default to false, so fixtures and explicit tests are only resolved when the
        /// caller passes true.
        /// </summary>
        IList<ModelTest> ResolveFlattenedTestsFromObjects(IList<object> objects, bool includeFixtures = false, bool resolveExplicitTests = false);
        ICollection<ModelTest> AllTests { get; }
        IList<ModelTest> GetAllTestsForFixture(TestName testFixtureName);
        IList<ModelTest> GetAllTestsForComponent(ModelComponent component);
        IList<ModelTest> GetAllTestsForComponent(SnapshotComponent component);
        IList<ModelTest> GetAllTestsForComponent(ComponentUniqueName componentUniqueName);
        IList<ModelComponent> GetAllComponents();
        ModelComponent GetModelComponent(ComponentUniqueName uniqueName);
        void RemoveComponent(ComponentUniqueName uniqueName);
        ModelTest GetTest(TestName testName);
        ModelCodeMember GetCodeMemberById(MemberId codeMemberId);
        ModelContentMember GetContentMemberById(MemberId contentMemberId);
        IEnumerable<ModelCodeMember> GetCodeMembersByFilePath(FilePath filePath);
        IEnumerable<ModelContentMember> GetContentMembersByFilePath(FilePath filePath);
        CoverageDatabase CoverageDatabase { get; set; }
        Guid SnapshotPersistentId { get; set; }
    }
}

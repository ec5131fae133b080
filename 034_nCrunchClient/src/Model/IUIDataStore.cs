/*
 * Declares a store of tests, components and code members that callers look up by test name,
 * component unique name, member id or file path. AcquireLock returns an IDisposable, so a caller
 * can hold the lock inside a using block and release it by disposing.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Core;
using nCrunch.TestExecution;
using ComponentUniqueName = nCrunch.Common.ComponentUniqueName;

namespace nCrunch.Client.Model
{
    public interface IUIDataStore
    {
        IDisposable AcquireLock();

        void AddTest(UITest test);
        void AddComponent(UIComponent component);
        void RemoveTest(TestName test);

        void Clear();

        bool CheckTestHasBeenRun(TestName testName);
        bool CheckTestIsPinned(TestName testName);
        bool CheckTestFixtureIsAtomic(TestName testName);

        UITest[] ResolveTestsWithCloning(IList<TestName> testsToResolve);
        /// <summary>
        /// Takes untyped objects and two flags that decide whether fixtures and explicit tests go
        /// into the flattened result list.
        /// </summary>
        IList<UITest> ResolveFlattenedTestsFromObjects(IList<object> objects, bool includeFixtures, bool resolveExplicitTests);

        ICollection<UITest> AllTests { get; }
        IList<UITest> GetAllTestsForFixture(TestName testFixtureName);
        /// <summary>
        /// Three overloads let callers name the component as a UI object, a snapshot component or
        /// its unique name.
        /// </summary>
        IList<UITest> GetAllTestsForComponent(UIComponent component);
        IList<UITest> GetAllTestsForComponent(SnapshotComponent component);
        IList<UITest> GetAllTestsForComponent(ComponentUniqueName componentUniqueName);

        IList<UIComponent> GetAllComponents();
        UIComponent GetComponent(ComponentUniqueName uniqueName);
        void RemoveComponent(ComponentUniqueName uniqueName);

        UITest GetTest(TestName testName);
        UICodeMember GetCodeMemberById(MemberId codeMemberId);
        IEnumerable<UICodeMember> GetCodeMembersByFilePath(FilePath filePath);

        void LoadTestData(IList<UITest> tests);
    }
}

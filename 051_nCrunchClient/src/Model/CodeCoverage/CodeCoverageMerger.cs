/*
 * Folds build results and test-run results into the model's coverage database as events arrive.
 * The constructor subscribes four handlers to the event router. Successful primary builds place
 * per-line method IDs and RDI markers at the latest line positions of each code member. Completed
 * test runs merge line, class and exception coverage for the tests that pass a version and
 * churn-mode filter. Registered test locations add entry points, and stale tests are removed. Line
 * numbers recorded against an older snapshot version of a file are translated through each
 * member's line tracker before merging, and the results are announced by publishing events that
 * list the impacted members or method IDs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model.CodeCoverage.Indexes.Entry;
using nCrunch.Client.Model.CodeCoverage.Indexes.Exception;
using nCrunch.Client.Model.CodeCoverage.Indexes.Line;
using nCrunch.Client.Model.CodeCoverage.Indexes.Rdi;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Processing;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Compiler;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core.Processing;
using nCrunch.Core.ProjectItems;
using nCrunch.TestExecution;

namespace nCrunch.Client.Model.CodeCoverage
{
    public class CodeCoverageMerger
    {
        private readonly IModelDataStore _dataStore;
        /// <summary>
        /// Consulted only when choosing which tests to merge, so that a test's current churn-mode
        /// failure result is not replaced.
        /// </summary>
        private readonly ChurnModeSynchronisationFilter _churnModeSynchronisationFilter;

        /// <summary>
        /// Both dependencies come from the service locator, so they must be registered before
        /// construction. The handlers then run on every matching event the router publishes.
        /// </summary>
        public CodeCoverageMerger()
        {
            _dataStore = ServiceLocator.Get<IModelDataStore>();
            _churnModeSynchronisationFilter = ServiceLocator.Get<ChurnModeSynchronisationFilter>();

            EventRouter.SubscribeTo<PrimaryBuildCompletedEvent>(buildCompleted);
            EventRouter.SubscribeTo<TestExecutionCompletedEvent>(testExecutionCompleted);
            EventRouter.SubscribeTo<StaleTestsRemovedEvent>(staleTestsRemoved);
            EventRouter.SubscribeTo<TestLocationsRegisteredEvent>(testLocationsRegistered);
        }

        private void testLocationsRegistered(TestLocationsRegisteredEvent e)
        {
            var impactedMethods = new HashSet<ModelCodeMember>();

            // Fixture tests are skipped. Every other test is merged once per component in the
            // environment, so each component that does not hold its entry location still receives
            // an empty point list.
            foreach (var discoveredTest in e.DiscoveredTests.Where(t => t.TestName.IsFixtureTest == false))
            {
                foreach (var componentId in e.ComponentIdsInEnvironment)
                {
                    // Capacity is one because at most one entry point is added per test and
                    // component.
                    var coveragePointsInSource = new List<EntryCoveragePoint>(1);

                    if (discoveredTest.EntryLocation != null && discoveredTest.EntryLocation.ModelCodeMember.Component.UniqueName == componentId)
                    {
                        // The location is moved to the latest file version before LineIndex is
                        // read. A negative index means the line could not be mapped, so no point
                        // is added.
                        discoveredTest.EntryLocation.MapToLatestVersion();

                        if (discoveredTest.EntryLocation.LineIndex >= 0)
                        {
                            coveragePointsInSource.Add(new EntryCoveragePoint(discoveredTest, discoveredTest.EntryLocation.ModelCodeMember, discoveredTest.EntryLocation.LineIndex));
                        }
                    }

                    var newImpacts =
                        _dataStore.CoverageDatabase.MergeNewEntryCoverageDataIntoDatabaseReturningChangedCodeMembers(
                            discoveredTest,
                            componentId,
                            new EntryCoveragePointIterator(coveragePointsInSource));

                    // The hash set collapses a member that is reported by several tests or
                    // components, so the published event lists it once.
                    impactedMethods.AddRange(newImpacts);
                }
            }

            if (impactedMethods.Count > 0)
            {
                EventRouter.Publish(new TestLocationsChangedEvent(impactedMethods.ToArray()));
            }
        }

        private void staleTestsRemoved(StaleTestsRemovedEvent e)
        {
            foreach (var test in e.StaleTests)
            {
                _dataStore.CoverageDatabase.RemoveTestFromDatabase(test);
            }
        }

        private void buildCompleted(PrimaryBuildCompletedEvent e)
        {
            // A failed build has no usable line map, so nothing is merged.
            if (e.WasSuccessful == false)
            {
                return;
            }

            var modelComponent = resolveModelComponent(e.Component.UniqueName);
            if (modelComponent == null)
            {
                return;
            }

            // The root activity's start time is passed on as the user-action timestamp of any
            // ClassMethodsImpactedEvent.
            e.PerfTracker.TrackActivity("Merge code-line data from build", () => mergeAndApplyCoverageResultsFromBuild(
                modelComponent,
                new ComponentMappingData(e.Component.PrimaryBuildOutput.SourceLineMap, e.Component.PrimaryBuildOutput.InstrumentationOutput),
                e.Component.PrimaryBuildOutput.CompiledFiles,
                e.Component.PrimaryBuildOutput.SnapshotVersion,
                e.PerfTracker.RootActivity.Start
            ));
        }

        private void testExecutionCompleted(TestExecutionCompletedEvent e)
        {
            if (e.ExecutionMaps == null || e.Component.IsNoLongerInUse)
            {
                return;
            }

            var testsToMerge = getTestsToMerge(e);

            // Tracking starts for every test in the event, including those filtered out. The
            // finally block stops it even if the merge throws.
            foreach (var test in e.Tests)
            {
                test.PerfTracker.StartTrackingActivity("Merge test code coverage data");
            }

            try
            {
                // Components that the data store cannot resolve are dropped here before merging.
                MergeAndApplyCoverageResultsFromTestOutput(
                    e.ComponentsInTestEnvironment.Select(resolveModelComponent).Where(c => c != null),
                    testsToMerge,
                    e.ExecutionMaps,
                    e.MappingDataByComponentId,
                    e.CompiledMemberVersionsById,
                    e.AssemblyClassMethodDataByComponent);
            }
            finally
            {
                foreach (var test in e.Tests)
                {
                    test.PerfTracker.StopTrackingActivity("Merge test code coverage data", false);
                }
            }
        }

        private HashSet<TestName> getTestsToMerge(TestExecutionCompletedEvent e)
        {
            var result = new HashSet<TestName>();
            foreach (var test in e.Tests)
            {
                var modelTest = _dataStore.GetTest(test.TestName);
                // A test is skipped when the model no longer knows it, or when the model already
                // holds output from a newer snapshot. For example, if the model holds v7 and the
                // event carries v5, the older coverage is not merged. A test is also skipped when
                // the churn filter objects. Equal versions are merged.
                if (modelTest == null || modelTest.ExecutionOutput.SnapshotVersion > e.SnapshotVersion 
                    || _churnModeSynchronisationFilter.WouldReplaceCurrentChurnModeFailureResult(modelTest, e.SnapshotVersion, test))
                {
                    continue;
                }

                result.Add(test.TestName);
            }
            return result;
        }

        private ModelComponent resolveModelComponent(ComponentUniqueName uniqueName)
        {
            return _dataStore.GetModelComponent(uniqueName);
        }

        private void mergeAndApplyCoverageResultsFromBuild(
            ModelComponent componentInDomain,
            ComponentMappingData componentMappingData,
            IEnumerable<CompiledFile> allCompiledFilesInTestDomain,
            int snapshotVersion,
            DateTime userActionTimeStamp)
        {
            // ToDictionary throws on duplicate member IDs. Every code member looked up below must
            // be present here, or the indexer throws.
            var compiledFileVersionsById = allCompiledFilesInTestDomain.ToDictionary(c => c.SnapshotComponentMemberId, c => c.SnapshotComponentMemberVersion);

            var impactedIds = new HashSet<ulong>();

            foreach (var codeMember in componentInDomain.CodeMembers)
            {
                var versionOfMemberLineNumbersAssumedByMapping = compiledFileVersionsById[codeMember.Id];
                var highestVersionTheLineTrackerSupports = codeMember.CodeMember.LineTracker.HighestVersionNumber;

                // A member whose tracker cannot map from the compiled version is logged and
                // skipped, and the remaining members are still merged.
                if (!codeMember.CodeMember.LineTracker.CanMapFromVersion(versionOfMemberLineNumbersAssumedByMapping))
                {
                    ServiceLocator.Get<IErrorHandler>().LogError($"Unable to map build coverage from v{versionOfMemberLineNumbersAssumedByMapping} to v{highestVersionTheLineTrackerSupports} for {codeMember.CodeMember.FilePath}");
                    continue;
                }

                var numberOfLinesInMemberContent = codeMember.CodeMember.NumberOfLinesInContent;
                var methodIdsByMemberLineIndex = componentMappingData.GetMethodIdsByMemberLineIndex(codeMember.Id);

                // Describes the translation from the line numbers the build saw to the tracker's
                // highest version.
                var mappingAction = new CoverageMappingAction(codeMember.CodeMember.LineTracker, versionOfMemberLineNumbersAssumedByMapping, highestVersionTheLineTrackerSupports);

                var methodIdsInVersionOfMemberLines = mapCoverageResultsToSpecificVersionOfLinePositions(codeMember.CodeMember.FilePath, numberOfLinesInMemberContent, mappingAction, methodIdsByMemberLineIndex);

                // The shared impactedIds set is passed to the database for every member, so a
                // single event can report all of them.
                _dataStore.CoverageDatabase.MergeNewBuildSourceLineDataIntoDatabase(codeMember, methodIdsInVersionOfMemberLines, impactedIds);

                // RDI positions are updated only when instrumentation produced an RDI structure.
                if (componentMappingData.InstrumentationOutput?.RdiStructure != null)
                {
                    var memberMarkerRange = componentMappingData.SourceLineMap.GetSourceLineRangeForCodeFile(codeMember.Id);

                    updateRdiElementsFromBuild(codeMember, memberMarkerRange, numberOfLinesInMemberContent, mappingAction, componentMappingData.InstrumentationOutput.RdiStructure);
                }
            }

            if (impactedIds.Count > 0)
            {
                EventRouter.Publish(new ClassMethodsImpactedEvent(componentInDomain, impactedIds, snapshotVersion, userActionTimeStamp));
            }
        }

        private void updateRdiElementsFromBuild(ModelCodeMember member, SourceLineRange memberMarkerRange, int linesInMember, CoverageMappingAction mappingAction, RdiComponentStructure rdiStructure)
        {
            var startingScopesInFile = rdiStructure.StartingScopes.GetElementsByCoverageMarkerRange(memberMarkerRange.FileStart, memberMarkerRange.FileEnd)
                .Select(markedScope => new MarkedRdiScope(new SourceLine(
                    mappingAction.UpdateLineToSpecificVersion(markedScope.CoverageMarkerIndex - memberMarkerRange.FileStart), member
                    ), markedScope.Element.DurableId))
                .Where(s => s.SourceLine.LineIndex >= 0);

            _dataStore.CoverageDatabase.UpdateRdiScopeStartingPositionsReverseIndex(member, startingScopesInFile);

            // FileEnd is exclusive, so each marker in the member's range is visited once.
            for (int i = memberMarkerRange.FileStart; i < memberMarkerRange.FileEnd; i++)
            {
                var lineInVersionOfMember = mappingAction.UpdateLineToSpecificVersion(i - memberMarkerRange.FileStart);
                // A negative index means the line no longer exists in the latest version, so its
                // RDI elements are not recorded.
                if (lineInVersionOfMember < 0)
                {
                    continue;
                }

                _dataStore.CoverageDatabase.UpdateRdiScopeStartingPositions(
                    member,
                    lineInVersionOfMember,
                    rdiStructure.StartingScopes.GetElementsByCoverageMarkerIndex(i));
                _dataStore.CoverageDatabase.UpdateRdiScopeEndingPositions(
                    member,
                    lineInVersionOfMember,
                    rdiStructure.EndingScopes.GetElementsByCoverageMarkerIndex(i));
                _dataStore.CoverageDatabase.UpdateRdiDataPoints(
                    member,
                    lineInVersionOfMember,
                    rdiStructure.DataPoints.GetElementsByCoverageMarkerIndex(i));
            }
        }

        /// <summary>
        /// For each component, this finds the execution map with the same snapshot mapping ID and
        /// merges the selected tests' coverage. The mappingDataByComponentId indexer throws if that
        /// ID is absent. When the assembly data dictionary is null, null is passed down.
        /// </summary>
        public void MergeAndApplyCoverageResultsFromTestOutput(IEnumerable<ModelComponent> componentsInTestDomain, HashSet<TestName> testsToMerge,
            ComponentTestExecutionMap[] componentTestExecutionMaps,
            IDictionary<int, ComponentMappingData> mappingDataByComponentId,
            IDictionary<MemberId, int> compiledFileVersionsById, IDictionary<ComponentUniqueName, AssemblyClassMethodData> assemblyClassMethodDataByComponent)
        {
            foreach (var component in componentsInTestDomain)
            {
                if (componentIsUnmappable(component, compiledFileVersionsById))
                {
                    continue;
                }

                var innerComponent = component;

                // Null entries in the map array are tolerated, and the first matching map wins.
                var executionMap =
                    componentTestExecutionMaps.FirstOrDefault(
                        x =>
                            x != null &&
                            x.SnapshotComponentMappingId == innerComponent.SnapshotComponent.MappingId);
                if (executionMap == null)
                {
                    continue;
                }

                var mappingData = mappingDataByComponentId[executionMap.SnapshotComponentMappingId];
                var assemblyClassMethodData = assemblyClassMethodDataByComponent == null
                    ? null
                    : assemblyClassMethodDataByComponent[innerComponent.SnapshotComponent.UniqueName];

                mergeTestDataForComponent(component, mappingData, executionMap, assemblyClassMethodData, compiledFileVersionsById, testsToMerge);
            }
        }

        private bool componentIsUnmappable(ModelComponent component, IDictionary<MemberId, int> compiledFileVersionsById)
        {
            // A component is unmappable if any member lacks a compiled version or cannot be mapped
            // from it. The whole component is then skipped, whereas the build path skips members
            // one at a time.
            return component.CodeMembers.Any(c => !compiledFileVersionsById.ContainsKey(c.Id) || !c.CodeMember.LineTracker.CanMapFromVersion(compiledFileVersionsById[c.Id]));
        }

        private void mergeTestDataForComponent(
            ModelComponent component, 
            ComponentMappingData mappingData,
            ComponentTestExecutionMap executionMap,
            AssemblyClassMethodData assemblyClassMethodData,
            IDictionary<MemberId, int> compiledFileVersionsById, 
            HashSet<TestName> testsToMerge)
        {
            IList<RawCoverageDataForTest> executedLinesByTest = executionMap.GetExecutedLinesByTest();
            Dictionary<MemberId, ModelCodeMember> codeMembersById = component.CodeMembers.ToDictionary(c => c.Id, c => c);

            // Tests outside testsToMerge are ignored. Each remaining test gets line, class and
            // exception coverage merged for this component.
            foreach (var testResult in executedLinesByTest)
            {
                if (!testsToMerge.Contains(testResult.TestName))
                {
                    continue;
                }

                ModelTest modelTest = _dataStore.GetTest(testResult.TestName);

                mergeTestCoverageData(modelTest, testResult.ExecutedLines, mappingData, assemblyClassMethodData, codeMembersById, compiledFileVersionsById, component.SnapshotComponent.UniqueName);
                mergeClassCoverageData(modelTest, testResult.CoveredClassMarkerIndexes, mappingData, component.SnapshotComponent.UniqueName);
                mergeExceptionCoverageData(modelTest, compiledFileVersionsById, component);
            }
        }

        private void mergeClassCoverageData(ModelTest modelTest, int[] coveredClassMarkerIndexes, ComponentMappingData mappingData, ComponentUniqueName componentUniqueName)
        {
            // Marker indexes are turned into class IDs through the instrumentation's ClassIds
            // table, and the set drops duplicates. The result replaces, rather than extends, the
            // component's previous entry.
            var coveredClassIds = new HashSet<ulong>();

            for (int i = 0; i < coveredClassMarkerIndexes.Length; i++)
            {
                coveredClassIds.Add(mappingData.InstrumentationOutput.ClassIds[coveredClassMarkerIndexes[i]]);
            }

            modelTest.CoveredClassIdsByComponentUniqueName[componentUniqueName] = coveredClassIds;
        }

        private void mergeExceptionCoverageData(ModelTest modelTest, IDictionary<MemberId, int> compiledFileVersionsById, ModelComponent component)
        {
            var allCoveragePoints = new List<ExceptionCoveragePoint>();

            // Stack entries from all of the test's exceptions are gathered. Entries without a file
            // path, with a negative line, or in a file outside this component are skipped.
            foreach (var stackEntry in modelTest.ExecutionOutput.Exceptions.SelectMany(e => e.StackEntries))
            {
                if (stackEntry.CodeMemberFilePath == null || stackEntry.LineIndex < 0)
                {
                    continue;
                }

                var codeMember = component.GetCodeMemberByFilePath(stackEntry.CodeMemberFilePath);
                if (codeMember == null)
                {
                    continue;
                }

                // The key is present because components with any member missing from this map were
                // skipped as unmappable earlier.
                var memberVersion = compiledFileVersionsById[codeMember.Id];

                var resultLineIndex = stackEntry.LineIndex;
                // Translation happens only when the member has moved on since compilation. For
                // example, a line compiled at v3 is mapped forward when the member is now at v5.
                if (codeMember.CodeMember.Version > memberVersion)
                {
                    resultLineIndex = codeMember.CodeMember.LineTracker.UpdateLineToSpecificVersion(
                        memberVersion, 
                        codeMember.CodeMember.Version, 
                        resultLineIndex);
                }

                allCoveragePoints.Add(new ExceptionCoveragePoint(
                    modelTest, 
                    codeMember, 
                    resultLineIndex, 
                    stackEntry));
            }

            var distinctCoveragePoints = new List<ExceptionCoveragePoint>();

            ExceptionCoveragePoint lastCoveragePoint = null;

            // Sorting by member ID and then line puts duplicates next to each other, so only the
            // first point of each run is kept. For example, two stack frames at the same line give
            // one point.
            foreach (var coveragePoint in allCoveragePoints.OrderBy(e => e.CodeMember.Id).ThenBy(e => e.LineIndex))
            {
                if (lastCoveragePoint == null || coveragePoint.CodeMember != lastCoveragePoint.CodeMember || coveragePoint.LineIndex != lastCoveragePoint.LineIndex)
                {
                    distinctCoveragePoints.Add(coveragePoint);
                    lastCoveragePoint = coveragePoint;   
                }
            }

            // The returned set of changed members is not used here.
            _dataStore.CoverageDatabase.MergeNewExceptionCoverageDataIntoDatabaseReturningChangedCodeMembers(
                modelTest, 
                component.UniqueName, 
                new ExceptionCoveragePointIterator(distinctCoveragePoints));
        }

        private void mergeTestCoverageData(ModelTest modelTest, long[] executedLines, ComponentMappingData mappingData, AssemblyClassMethodData assemblyClassMethodData, Dictionary<MemberId, ModelCodeMember> codeMembersById, IDictionary<MemberId, int> compiledFileVersionsById, ComponentUniqueName componentUniqueName)
        {
            // The decoder turns raw executed-line values into coverage points for the database to
            // consume.
            var decoder = new LineCoveragePointDecoder(
                modelTest, 
                mappingData.SourceLineMap, 
                codeMembersById, 
                compiledFileVersionsById, 
                assemblyClassMethodData, 
                executedLines);
			
            _dataStore.CoverageDatabase.MergeNewLineCoverageDataIntoDatabaseReturningChangedCodeMembers(modelTest, componentUniqueName, decoder);

			// CoveredClassMethodIds is read only after the database call has consumed the decoder.
			// It replaces the component's previous entry.
			modelTest.CoveredClassMethodIdsByComponentUniqueName[componentUniqueName] = decoder.CoveredClassMethodIds;
        }

        private ulong?[] mapCoverageResultsToSpecificVersionOfLinePositions(FilePath memberFilePath, int linesInMember, CoverageMappingAction mappingAction, ulong?[] coverageLinesToMap)
        {
            if (mappingAction.MappingRequired == false)
            {
                return coverageLinesToMap;
            }
            
            var results = new ulong?[linesInMember];
            for (int i = 0; i < coverageLinesToMap.Length; i++)
            {
                var mappedIndex = mappingAction.UpdateLineToSpecificVersion(i);

                // The mapped index may now be past the end of the source file. This can happen when certain kinds
                // of coverage (for example, exception) cannot be easily mapped.
                if (mappedIndex < results.Length && mappedIndex >= 0)
                {
                    results[mappedIndex] = coverageLinesToMap[i];
                }
            }
            return results;
        }
    }
}

/*
 * Keeps per-line test coverage on UI code members in step with build and test-run results,
 * reacting to four routed events. A successful primary build merges the compiler's coverage arrays
 * into each member, after moving them from the compiled version to the line tracker's latest
 * version. A finished test run decodes each test's executed lines and merges them into that test's
 * sorted per-component list of covered lines and into the members' per-line results, then rebuilds
 * the test's exception lines from its stack traces. Registered test locations move each test's
 * entering-line marker, and removed tests have their coverage stripped. All handlers share the
 * data store's tests and components, where each UITest's per-component lists mirror the members'
 * CodeCoverage arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.Processing;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Compiler;
using nCrunch.Core.ChangeTracking;
using nCrunch.Core.ProjectItems;
using nCrunch.TestExecution;

namespace nCrunch.Client.Model
{
    public class CodeCoverageMerger : ICodeCoverageMerger
    {
        /// <summary>
        /// Both services are fetched from ServiceLocator in field initializers, so they must be
        /// registered before a merger is constructed.
        /// </summary>
        private readonly ILogger loggingService = ServiceLocator.Get<ILogger>();
        private readonly IUIDataStore dataStore = ServiceLocator.Get<IUIDataStore>();

        public CodeCoverageMerger()
        {
            // Handlers are attached in the constructor, so an instance starts receiving build,
            // test and location events as soon as it exists.
            EventRouter.SubscribeTo<PrimaryBuildCompletedEvent>(OnPrimaryBuildCompleted);
            EventRouter.SubscribeTo<TestExecutionCompletedEvent>(OnTestExecutionCompleted);
            EventRouter.SubscribeTo<TestDataUpdatedEvent>(OnTestDataUpdated);
            EventRouter.SubscribeTo<TestLocationsRegisteredEvent>(OnTestLocationsRegistered);
        }

        /// <summary>
        /// Replays each test's stored covered lines and exception lines for this one component onto
        /// the component's members, resolving each member by the stored line's file path. Tests
        /// with no list for the component are skipped.
        /// </summary>
        public void ApplyTestCoveredLinesToComponent(IList<UITest> tests, UIComponent component)
        {
            foreach (var test in tests)
            {
                var coveredLines = test.CoveredLinesOfCodeByComponentUniqueName.TryGet(component.SnapshotComponent.UniqueName);

                if (coveredLines != null)
                {
                    foreach (var coveredLineLink in coveredLines)
                    {
                        // The stored line's file must resolve to a member of this component,
                        // because the result is used without a null check.
                        var codeMember = component.GetCodeMemberByFilePath(coveredLineLink.Item.UICodeMember.FilePath);

                        codeMember.TryAddTestToCodeCoverage(test.TestName, coveredLineLink.Item, true);
                    }
                }

                var coveredExceptions = test.CoveredExceptionLinesByComponentUniqueName.TryGet(component.SnapshotComponent.UniqueName);

                if (coveredExceptions != null)
                {
                    foreach (var coveredException in coveredExceptions)
                    {
                        var codeMember = component.GetCodeMemberByFilePath(coveredException.UICodeMember.FilePath);

                        codeMember.TryAddExceptionToCodeCoverage(test.TestName, coveredException.LineIndex, coveredException.StackEntry);
                    }
                }
            }
        }

        /// <summary>
        /// Works in the opposite direction to the merge methods: it rebuilds every test's
        /// per-component lists from the members' CodeCoverage arrays. ToDictionary throws if two
        /// tests share a name or two components share a unique name.
        /// </summary>
        public void PopulateTestCoveredLines(IList<UITest> tests, IEnumerable<UIComponent> components, Action<string> progressReportingAction)
        {
            var testDictionary = tests.ToDictionary(t => t.TestName);
            var componentDictionary = components.ToDictionary(c => c.SnapshotComponent.UniqueName);

            var currentStep = 0;

            foreach (var component in componentDictionary.Values)
            {
                // Progress is reported before each component is processed. With four components
                // the steps passed are 0, 1, 2 and 3, so the last component's completion is not
                // reported here.
                progressReportingAction(currentStep.AsPercentageOf(componentDictionary.Values.Count));
                
                var componentKey = component.SnapshotComponent.UniqueName;

                foreach (var test in tests)
                {
                    // Every test's lists for this component are replaced before members are
                    // scanned. Old data for the component is therefore discarded, and the TryGet
                    // lookups further down always find a list for any test in the dictionary.
                    test.CoveredLinesOfCodeByComponentUniqueName[componentKey] = new NakedLinkedList<CoveredLine>();
                    test.CoveredExceptionLinesByComponentUniqueName[componentKey] = new List<CoveredExceptionLine>();
                }

                foreach (var codeMember in component.CodeMembers)
                {
                    var codeCoverage = codeMember.CodeCoverage;
                    if (codeCoverage != null)
                    {
                        // The array index is the member's line index. Null slots are lines with no
                        // coverage data.
                        for (var index = 0; index < codeCoverage.Length; index++)
                        {
                            var coveringSet = codeCoverage[index];
                            if (coveringSet == null)
                                continue;

                            if (coveringSet.TestsCovered.Count > 0)
                            {
                                foreach (var test in coveringSet.TestsCovered)
                                {
                                    // Tests named in a member's coverage but absent from the list
                                    // passed in are ignored.
                                    var uiTest = testDictionary.TryGet(test.TestName);
                                    if (uiTest != null)
                                    {
                                        var coveredLinesOfCodeByComponent = uiTest.CoveredLinesOfCodeByComponentUniqueName.TryGet(componentKey);
                                        // Lines are appended in ascending line order within each
                                        // member, and each one records the member's coverage
                                        // version and the test's execution time.
                                        coveredLinesOfCodeByComponent.Append(new CoveredLine(codeMember, codeMember.CoverageMemberVersion, index, test.ExecutionTime));
                                    }
                                }    
                            }
                            

                            if (coveringSet.ExceptionsCovered.Count > 0)
                            {
                                foreach (var exception in coveringSet.ExceptionsCovered)
                                {
                                    var exceptionTest = testDictionary.TryGet(exception.TestName);
                                    if (exceptionTest != null)
                                    {
                                        var coveredExceptionLinesByComponent = exceptionTest.CoveredExceptionLinesByComponentUniqueName.TryGet(componentKey);
                                        coveredExceptionLinesByComponent.Add(new CoveredExceptionLine(codeMember, codeMember.CoverageMemberVersion, exception));
                                    }
                                }
                            }
                        }
                    }
                }

                currentStep++;
            }
        }

        /// <summary>
        /// Re-maps every stored covered line and exception line of every test to its member's
        /// latest version. It then has each member bring its own coverage results to its version
        /// number.
        /// </summary>
        public void MapAllTestLineDataToLatestVersion()
        {
            foreach (var uiTest in dataStore.AllTests)
            {
                foreach (var coveredExceptionLines in uiTest.CoveredExceptionLinesByComponentUniqueName.Values)
                {
                    foreach (var coveredExceptionLine in coveredExceptionLines)
                    {
                        coveredExceptionLine.MapToLatestVersion();
                    }
                }

                foreach (var coveredLines in uiTest.CoveredLinesOfCodeByComponentUniqueName.Values)
                {
                    foreach (var coveredLineLink in coveredLines)
                    {
                        coveredLineLink.Item.MapToLatestVersion();
                    }
                }

                foreach (var codeMember in dataStore.GetAllComponents().SelectMany(c => c.CodeMembers))
                {
                    codeMember.EnsureCoverageResultsAreMappedToCodeMemberVersionNumber();
                }
            }
        }

        /// <summary>
        /// Moves each registered test's entering-line marker from where it was last placed to its
        /// current entry location. It collects the members whose marker changed and publishes one
        /// TestLocationsChangedEvent for all of them.
        /// </summary>
        private void OnTestLocationsRegistered(TestLocationsRegisteredEvent e)
        {
            var componentsEffected = new HashSet<UICodeMember>();

            foreach (var uiTest in e.RegisteredTests)
            {
                if (uiTest.EntryLocation == null)
                    continue;

                // Tests are skipped when their member has no coverage array yet or their location
                // can't be mapped to the latest version. Their PreviouslyMappedLocation is then
                // left unchanged.
                if (uiTest.EntryLocation.UICodeMember.CodeCoverage != null && uiTest.EntryLocation.CanMapToLatestVersion())
                {
                    // The old marker is removed only when the old location still maps to a real
                    // line (index 0 or above). Otherwise the test is treated as newly placed and
                    // only the new member counts as affected.
                    if (uiTest.PreviouslyMappedLocation != null && uiTest.PreviouslyMappedLocation.CanMapToLatestVersion() && uiTest.PreviouslyMappedLocation.MappedLineIndex >= 0)
                    {
                        uiTest.PreviouslyMappedLocation.UICodeMember.RemoveEnteringTestFromCoverage(uiTest.TestName, uiTest.PreviouslyMappedLocation.MappedLineIndex);

                        if (!ReferenceEquals(uiTest.PreviouslyMappedLocation.UICodeMember, uiTest.EntryLocation.UICodeMember) || uiTest.PreviouslyMappedLocation.MappedLineIndex != uiTest.EntryLocation.MappedLineIndex)
                        {
                            componentsEffected.Add(uiTest.PreviouslyMappedLocation.UICodeMember);
                            componentsEffected.Add(uiTest.EntryLocation.UICodeMember);
                        }
                    }
                    else
                    {
                        componentsEffected.Add(uiTest.EntryLocation.UICodeMember);
                    }

                    uiTest.EntryLocation.UICodeMember.TryAddEnteringTestToCodeCoverage(uiTest.TestName, uiTest.EntryLocation.MappedLineIndex);
                    // The entry location is kept so the next registration or removal can find and
                    // clear this marker.
                    uiTest.PreviouslyMappedLocation = uiTest.EntryLocation;
                }
            }

            if (componentsEffected.Count > 0)
                EventRouter.Publish(new TestLocationsChangedEvent(componentsEffected.ToArray()));
        }

        /// <summary>
        /// For removed tests, strips their coverage from every component and then clears their
        /// entering-line markers. When the old location can no longer be mapped, every line of that
        /// member is scanned instead.
        /// </summary>
        private void OnTestDataUpdated(TestDataUpdatedEvent e)
        {
            if (e.RemovedTests.Length > 0)
            {
                var remover = new CodeCoverageRemover();
                remover.RemoveCodeCoverageForTests(dataStore.GetAllComponents(), e.RemovedTests, false);

                foreach (var uiTest in e.RemovedTests)
                {
                    var previouslyMappedLocation = uiTest.PreviouslyMappedLocation;
                    if (previouslyMappedLocation != null)
                    {
                        if (previouslyMappedLocation.CanMapToLatestVersion())
                        {
                            if (previouslyMappedLocation.MappedLineIndex >= 0)
                                previouslyMappedLocation.UICodeMember.RemoveEnteringTestFromCoverage(uiTest.TestName, previouslyMappedLocation.MappedLineIndex);
                        }
                        else
                            ClearPreviouslyMappedCoverage(uiTest);
                    }
                }
            }
        }

        /// <summary>
        /// Expects PreviouslyMappedLocation and its member's CodeCoverage to be non-null. The
        /// caller checks only the location. The test's entering marker is removed from every
        /// non-null line result.
        /// </summary>
        private void ClearPreviouslyMappedCoverage(UITest uiTest)
        {
            foreach (var coverageResult in uiTest.PreviouslyMappedLocation.UICodeMember.CodeCoverage)
            {
                if (coverageResult != null)
                    coverageResult.RemoveEnteringTest(uiTest.TestName);
            }
        }

        /// <summary>
        /// Failed builds are ignored. A successful one merges its source line map into the stored
        /// component before BuildResultsMergedEvent is published, so subscribers see the merged
        /// data.
        /// </summary>
        private void OnPrimaryBuildCompleted(PrimaryBuildCompletedEvent e)
        {
            if (!e.WasSuccessful)
                return;

            var searchMember = dataStore.GetComponent(e.Component.UniqueName);
            MergeComponentMetadata(searchMember, e.Component.PrimaryBuildOutput.SourceLineMap, e.Component.PrimaryBuildOutput.CompiledFiles);
            EventRouter.Publish(new BuildResultsMergedEvent(searchMember));
        }

        private void OnTestExecutionCompleted(TestExecutionCompletedEvent e)
        {
            // Runs with no execution maps, or for a component that is no longer in use, leave
            // coverage untouched.
            if (e.ExecutionMaps == null || e.Component.IsNoLongerInUse)
                return;

            var testsWithOutOfVersionOutput = IdentifyTestsWithOutOfVersionOutput(e);

            // Components the data store doesn't know are dropped, because GetComponent returns
            // null for them.
            MergeAndApplyCoverageResultsFromTestOutput(
               e.ComponentsInTestEnvironment.Select(GetComponent).Where(c => c != null),
               e.Tests,
               e.ExecutionMaps,
               e.SourceLineMapsByComponentId,
               e.CompiledMemberVersionsById,
               testsWithOutOfVersionOutput);
        }

        /// <summary>
        /// A test counts as out of version when the store no longer has it, or when its stored
        /// output comes from a later snapshot than this run. For example, stored output from
        /// snapshot 7 and a run at snapshot 5 marks it, and it is then excluded from the merge.
        /// </summary>
        private HashSet<TestName> IdentifyTestsWithOutOfVersionOutput(TestExecutionCompletedEvent e)
        {
            var testsWithOutOfVersionOutput = new HashSet<TestName>();

            foreach (var resultTest in e.Tests)
            {
                var scanTest = dataStore.GetTest(resultTest.TestName);
                if (scanTest == null || scanTest.ExecutionOutput.SnapshotVersion > e.SnapshotVersion)
                    testsWithOutOfVersionOutput.Add(resultTest.TestName);
            }
            return testsWithOutOfVersionOutput;
        }

        private UIComponent GetComponent(ComponentUniqueName componentUniqueName)
        {
            return dataStore.GetComponent(componentUniqueName);
        }

        #region Coverage matrix building

        /// <summary>
        /// For each member, coverage from the build is brought to the tracker's latest version,
        /// then either assigned outright or merged into the member's existing array. Members whose
        /// compiled version can't be mapped forward only log a warning and keep their old coverage.
        /// </summary>
        private void MergeComponentMetadata(UIComponent searchMember, ComponentSourceLineMap sourceLineMap, IEnumerable<CompiledFile> compiledFiles)
        {
            // ToDictionary throws on duplicate member ids, and the indexer below throws if a
            // member has no compiled file.
            var versionsByMemberId = compiledFiles.ToDictionary(f => f.SnapshotComponentMemberId, f => f.SnapshotComponentMemberVersion);

            foreach (var codeMember in searchMember.CodeMembers)
            {
                var fileCompiledVersion = versionsByMemberId[codeMember.Id];
                var latestVersion = codeMember.CodeMember.LineTracker.HighestVersionNumber;

                if (codeMember.CodeMember.LineTracker.CanMapFromVersion(fileCompiledVersion))
                {
                    var numberOfLines = codeMember.CodeMember.NumberOfLinesInContent;
                    var lineDataMerger = new DocumentLineDataMerger(codeMember);

                    var primaryCoverageResults = ((ICodeCoverageProvider)sourceLineMap).GetCodeCoverageResultsForCodeFile(codeMember.Id);
                    var mappedCoverageResults = MapCoverageResultsToLatestCodeVersion(((SnapshotComponentMember)codeMember.CodeMember).FilePath, codeMember.CodeMember.LineTracker, numberOfLines, fileCompiledVersion, latestVersion, primaryCoverageResults);

                    // The first build result is assigned as is. Later ones are merged into the
                    // existing array, which is then reassigned under the latest version.
                    if (codeMember.CodeCoverage == null)
                    {
                        codeMember.AssignCodeCoverage(mappedCoverageResults, latestVersion);
                    }
                    else
                    {
                        var coverageResults = codeMember.CodeCoverage;
                        MergeCodeCoverageResults(mappedCoverageResults, coverageResults, lineDataMerger);

                        codeMember.AssignCodeCoverage(coverageResults, latestVersion);
                    }

                    lineDataMerger.Cleanup();
                }
                else
                    loggingService.LogLine(LogVerbosity.Warning, "Version mismatch: file compiled for version {0} but it should be at least version {1} (File: {2})", fileCompiledVersion, latestVersion, ((SnapshotComponentMember)codeMember.CodeMember).FilePath);
            }
        }

        /// <summary>
        /// Merges the executed lines of one test run into each affected component. The tests merged
        /// are the executed tests minus the out-of-version ones.
        /// </summary>
        public void MergeAndApplyCoverageResultsFromTestOutput(IEnumerable<UIComponent> componentsInTestDomain, IList<ExecutedTest> executedTests, ComponentTestExecutionMap[] componentTestExecutionMaps, IDictionary<int, ComponentSourceLineMap> sourceLineMapsByComponentId, IDictionary<MemberId, int> compiledFileVersionsById, HashSet<TestName> outOfVersionTests)
        {
            var componentTestCategories = executedTests.Select(a => a.TestName).Except(outOfVersionTests).ToHashSet();

            foreach (var outputSnapshot in componentsInTestDomain)
            {
                // Skips a whole component if any of its members was not compiled for this run or
                // is older than the version it was compiled at, since the decoded lines could not
                // be placed reliably.
                if (ComponentHasUnkownMemberOrStaleMemberVersion(outputSnapshot, compiledFileVersionsById))
                    continue;

                // Components without an execution map in this run are left untouched. The source
                // line map lookup throws if the map's component id has no entry.
                var componentTestExecutionMap = componentTestExecutionMaps.FirstOrDefault(e => e.SnapshotComponentId == outputSnapshot.SnapshotComponent.Id);
                if (componentTestExecutionMap != null)
                {
                    var sourceLineMap = sourceLineMapsByComponentId[componentTestExecutionMap.SnapshotComponentId];

                    MergeAndApplyComponentCoverageResults(outputSnapshot, sourceLineMap, componentTestExecutionMap, compiledFileVersionsById, componentTestCategories);
                }
            }
        }

        private bool ComponentHasUnkownMemberOrStaleMemberVersion(UIComponent outputSnapshot, IDictionary<MemberId, int> compiledFileVersionsById)
        {
            // For example, a member at version 3 compiled at version 4 is stale, because the
            // results describe text the member does not yet hold.
            return outputSnapshot.CodeMembers.Any(cm => !compiledFileVersionsById.ContainsKey(cm.Id) || ((SnapshotComponentMember)cm.CodeMember).Version < compiledFileVersionsById[cm.Id]);
        }

        /// <summary>
        /// The in-version tests' existing coverage in this component is removed through
        /// CodeCoverageRemover first. Then each test that ran is merged for both executed lines and
        /// exception lines.
        /// </summary>
        private void MergeAndApplyComponentCoverageResults(UIComponent outputSnapshot, ComponentSourceLineMap sourceLineMap, ComponentTestExecutionMap testExecutionMap, IDictionary<MemberId, int> compiledFileVersionsById, HashSet<TestName> componentTestCategories)
        {
            var executedLinesByTest = testExecutionMap.GetExecutedLinesByTest();
            var snapshotMemberVersionDictionary = outputSnapshot.CodeMembers.ToDictionary(m => m.Id);

            RemoveOutOfVersionTestCoverage(outputSnapshot, componentTestCategories);
            
            foreach (var executedLinesForTest in executedLinesByTest)
            {
                if (componentTestCategories.Contains(executedLinesForTest.TestName))
                {
                    var scanTest = dataStore.GetTest(executedLinesForTest.TestName);

                    MergeTestCoverageForComponent(scanTest, executedLinesForTest.ExecutedLines, sourceLineMap, snapshotMemberVersionDictionary, compiledFileVersionsById, outputSnapshot.SnapshotComponent.UniqueName);
                    MergeTestExceptionCoverage(scanTest, compiledFileVersionsById, outputSnapshot);
                }
            }
        }

        /// <summary>
        /// Replaces the test's exception lines for this component. Old markers are removed, the
        /// list is created if missing, and every stack entry whose file resolves to a member of
        /// this component is added at the compiled version and mapped forward.
        /// </summary>
        private void MergeTestExceptionCoverage(UITest uiTest, IDictionary<MemberId, int> compiledFileVersionsById, UIComponent outputSnapshot)
        {
            RemoveExceptionCoverageForTest(uiTest, outputSnapshot);

            var componentCoveredException = uiTest.CoveredExceptionLinesByComponentUniqueName.TryGet(outputSnapshot.SnapshotComponent.UniqueName);
            if (componentCoveredException == null)
            {
                componentCoveredException = new List<CoveredExceptionLine>();
                uiTest.CoveredExceptionLinesByComponentUniqueName[outputSnapshot.SnapshotComponent.UniqueName] = componentCoveredException;
            }

            foreach (var stackEntry in uiTest.ExecutionOutput.Exceptions.SelectMany(ex => ex.StackEntries))
            {
                if (stackEntry.CodeMemberFilePath != null)
                {
                    var codeMember = outputSnapshot.GetCodeMemberByFilePath(stackEntry.CodeMemberFilePath);
                    if (codeMember != null)
                    {
                        // The lookup can't miss when called from the merge above, because
                        // components with members missing from the dictionary were skipped.
                        // CodeCoverage must be non-null for the bounds check below.
                        var compiledVersion = compiledFileVersionsById[codeMember.Id];
                        var coveredLine = new CoveredExceptionLine(codeMember, compiledVersion, stackEntry);
                        coveredLine.MapToLatestVersion();

                        // Lines that were deleted (negative) or fall past the member's array are
                        // dropped. With a 40-line array, a mapped index of 40 is discarded.
                        if (coveredLine.LineIndex >= 0 && coveredLine.LineIndex < codeMember.CodeCoverage.Length)
                        {
                            componentCoveredException.Add(coveredLine);
                            codeMember.TryAddExceptionToCodeCoverage(uiTest.TestName, coveredLine.LineIndex, stackEntry);    
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each stored line is remapped before removal so the marker is taken off its current line.
        /// Lines that no longer exist are skipped. The list is cleared but stays registered, so the
        /// caller can refill the same instance.
        /// </summary>
        private void RemoveExceptionCoverageForTest(UITest uiTest, UIComponent outputSnapshot)
        {
            var componentCoveredException = uiTest.CoveredExceptionLinesByComponentUniqueName.TryGet(outputSnapshot.SnapshotComponent.UniqueName);

            if (componentCoveredException == null)
                return;

            foreach (var ce in componentCoveredException)
            {
                ce.MapToLatestVersion();
                if (ce.LineIndex < 0)
                    continue;
                ce.UICodeMember.RemoveTestFromExceptionCoverage(uiTest.TestName, ce.LineIndex);
            }
            
            componentCoveredException.Clear();
        }

        /// <summary>
        /// Turns the given test names into UI tests, drops names the store doesn't know, and clears
        /// those tests' coverage from this one component.
        /// </summary>
        private void RemoveOutOfVersionTestCoverage(UIComponent component, HashSet<TestName> testsForCurrentVersion)
        {
            var outOfVersionTests = testsForCurrentVersion.Select(dataStore.GetTest);
            var uiTestRemovalCandidates = outOfVersionTests.Where(t => t != null).ToArray();

            var remover = new CodeCoverageRemover();
            remover.RemoveCodeCoverageForTests(new[] { component }, uiTestRemovalCandidates, false);
        }

        /// <summary>
        /// Returns the test's covered-line list for the component, creating and registering an
        /// empty one if absent. An existing list is remapped in place, and entries whose line no
        /// longer exists are unlinked.
        /// </summary>
        private NakedLinkedList<CoveredLine> GetAndCleanupCurrentTestCoverageForComponent(UITest uiTest, ComponentUniqueName componentUniqueName)
        {
            var testCoverageForComponent = uiTest.CoveredLinesOfCodeByComponentUniqueName.TryGet(componentUniqueName);

            if (testCoverageForComponent == null)
            {
                testCoverageForComponent = new NakedLinkedList<CoveredLine>();
                uiTest.CoveredLinesOfCodeByComponentUniqueName[componentUniqueName] = testCoverageForComponent;
                return testCoverageForComponent;
            }

            // priorLink stays on the last kept link, so each Remove is given the true predecessor
            // of the link being dropped.
            NakedLinkedList<CoveredLine>.Link priorLink = null;
            
            for (var link = testCoverageForComponent.FirstOrDefault(); link != null; link = link.NextLink)
            {
                link.Item.MapToLatestVersion();

                if (link.Item.LineIndex < 0)
                {
                    testCoverageForComponent.Remove(priorLink, link);
                }
                else
                {
                    priorLink = link;
                }
            }

            return testCoverageForComponent;
        }

        /// <summary>
        /// Runs a two-pointer merge between the test's existing covered-line list and the newly
        /// executed lines. Both are walked in ascending ComparableLineIndex order, so the list
        /// stays sorted. New lines are inserted, matching lines are kept, and existing lines passed
        /// over are removed. For example, existing [5, 9] and new [5, 7, 12] keep 5, insert 7,
        /// remove 9 and insert 12, leaving [5, 7, 12].
        /// </summary>
        private void MergeTestCoverageForComponent(UITest uiTest, long[] coveredLines, ComponentSourceLineMap sourceLineMap, Dictionary<MemberId, UICodeMember> snapshotMemberVersionDictionary, IDictionary<MemberId, int> compiledFileVersionsById, ComponentUniqueName componentUniqueName)
        {
            var componentCoverage = GetAndCleanupCurrentTestCoverageForComponent(uiTest, componentUniqueName);

            var currentCoverage = componentCoverage.FirstOrDefault();

            var decodingIterator = new SourceLineDecodingIterator(sourceLineMap, snapshotMemberVersionDictionary, compiledFileVersionsById);

            var testCategory = uiTest.TestName;

            NakedLinkedList<CoveredLine>.Link lastLinkedLine = null;

            var coverageIndex = 0;

            while (coverageIndex < coveredLines.Length)
            {
                var coverageEntry = coveredLines[coverageIndex];

                var mappedCoveredLine = MapCoverageEntryForSourceFile(decodingIterator, coverageEntry, compiledFileVersionsById);
                // Entries whose line no longer exists in the latest version are skipped without
                // touching the existing list.
                if (mappedCoveredLine.LineIndex < 0)
                {
                    coverageIndex++;
                    continue;
                }

                // The new line sorts before the current existing one, or the existing list is used
                // up. It is recorded on the member and linked in after the last kept or inserted
                // link.
                if (currentCoverage == null || currentCoverage.Item.ComparableLineIndex > mappedCoveredLine.ComparableLineIndex)
                {
                    // A member seen for the first time gets a coverage array sized by the
                    // decoder's current range and stamped with the member's version.
                    if (mappedCoveredLine.UICodeMember.CodeCoverage == null)
                        mappedCoveredLine.UICodeMember.AssignCodeCoverage(new TestCoverageResult[decodingIterator.SizeOfCurrentRange], ((SnapshotComponentMember)mappedCoveredLine.UICodeMember.CodeMember).Version);

                    mappedCoveredLine.UICodeMember.TryAddTestToCodeCoverage(testCategory, mappedCoveredLine, true);
                    var link = componentCoverage.Insert(lastLinkedLine, mappedCoveredLine);
                    lastLinkedLine = link;
                }
                else if (currentCoverage.Item.ComparableLineIndex < mappedCoveredLine.ComparableLineIndex)
                {
                    // Existing lines below the new one were not executed this run. They are
                    // removed from the member and unlinked one by one, with lastLinkedLine as
                    // their predecessor.
                    while (currentCoverage != null && currentCoverage.Item.ComparableLineIndex < mappedCoveredLine.ComparableLineIndex)
                    {
                        currentCoverage.Item.UICodeMember.RemoveTestFromTestCoverage(testCategory, currentCoverage.Item.LineIndex);
                        var nextCoverage = currentCoverage.NextLink;
                        componentCoverage.Remove(lastLinkedLine, currentCoverage);
                        currentCoverage = nextCoverage;
                    }

                    // This cancels the increment below, so the same new entry is compared again
                    // against the next existing line.
                    coverageIndex--;
                }
                else
                {
                    // The same line was already covered. The existing link is reused, and the
                    // member is updated only if the execution time changed.
                    if (currentCoverage.Item.ExecutionTime != mappedCoveredLine.ExecutionTime)
                        mappedCoveredLine.UICodeMember.TryAddTestToCodeCoverage(testCategory, mappedCoveredLine, false);
                    
                    lastLinkedLine = currentCoverage;
                    currentCoverage = currentCoverage.NextLink;
                }

                coverageIndex++;
            }

            // Existing lines beyond the last new entry are stale. Their member coverage is removed
            // here, and they are unlinked by the truncation below.
            while (currentCoverage != null)
            {
                currentCoverage.Item.UICodeMember.RemoveTestFromTestCoverage(testCategory, currentCoverage.Item.LineIndex);
                currentCoverage = currentCoverage.NextLink;
            }

            // If nothing was kept or inserted, a fresh empty list replaces the old one. Otherwise
            // the list is cut after the last kept link.
            if (lastLinkedLine == null)
            {
                uiTest.CoveredLinesOfCodeByComponentUniqueName[componentUniqueName] = new NakedLinkedList<CoveredLine>();
            }    
            else
            {
                lastLinkedLine.NextLink = null;
            }
        }

        /// <summary>
        /// Decodes one packed entry into a member and a line, and maps it forward only when the
        /// member has moved past the compiled version. For example, compiled 4 with member 6 is
        /// remapped, while equal versions keep the decoded index.
        /// </summary>
        private CoveredLine MapCoverageEntryForSourceFile(SourceLineDecodingIterator decodingIterator, long coverageEntry, IDictionary<MemberId, int> compiledFileVersionsById)
        {
            var coveredLine = decodingIterator.DecodeLine(coverageEntry);
            var codeMemberId = coveredLine.UICodeMember.Id;

            var fileCompiledVersion = compiledFileVersionsById[codeMemberId];
            var latestVersion = ((SnapshotComponentMember)coveredLine.UICodeMember.CodeMember).Version;

            if (fileCompiledVersion < latestVersion)
                coveredLine.MapToLatestVersion();

            return coveredLine;
        }

        /// <summary>
        /// Assigns the results that coveringTestCoverageResults hold into mergingInto, merging them together as they are applied.
        /// </summary>
        private void MergeCodeCoverageResults(TestCoverageResult[] coveringTestCoverageResults, TestCoverageResult[] mergingInto, DocumentLineDataMerger lineDataMerger)
        {
            for (var lineIndex = 0; lineIndex < Math.Min(mergingInto.Length, coveringTestCoverageResults.Length); lineIndex++)
            {
                if (coveringTestCoverageResults[lineIndex] == null)
                {
                    if (mergingInto[lineIndex] != null)
                    {
                        lineDataMerger.DisposeOfCoverageCategories(mergingInto[lineIndex].TestsCovered, lineIndex);
                        mergingInto[lineIndex] = null;
                    }
                }
                else if (mergingInto[lineIndex] == null)
                {
                    mergingInto[lineIndex] = coveringTestCoverageResults[lineIndex];
                }
            }
        }

        /// <summary>
        /// Moves build coverage from the compiled version to the latest version. When the versions
        /// are equal the same array is returned, not a copy.
        /// </summary>
        private TestCoverageResult[] MapCoverageResultsToLatestCodeVersion(FilePath filePath, DocumentLineTracker lineTracker, int numberOfLines, int fileCompiledVersion, int latestVersion, TestCoverageResult[] coverageResults)
        {
            if (fileCompiledVersion == latestVersion)
                return coverageResults;

            loggingService.LogLine("Mapping coverage results in {0} up to version {1} from version {2}", fileCompiledVersion, latestVersion, filePath);
            var mappedCoverageResults = new TestCoverageResult[numberOfLines];

            for (var lineIndex = 0; lineIndex < coverageResults.Length; lineIndex++)
            {
                var mappedLineIndex = lineTracker.UpdateLineToSpecificVersion(fileCompiledVersion, latestVersion, lineIndex);
                if (mappedLineIndex < mappedCoverageResults.Length && mappedLineIndex >= 0)
                    mappedCoverageResults[mappedLineIndex] = coverageResults[lineIndex];
            }

            return mappedCoverageResults;
        }

        #endregion
    }
}

/*
 * Builds the per-line hot spots rows. It takes the code members of the applicable model
 * components, drops members listed in the exclusion setting, and keeps only members under rows
 * selected in the solution grid when a selection exists. For each line of each member, it tallies
 * the covering tests as passing or failing and current or out-of-date, along with their total,
 * maximum and average execution time. Rows with at least one counted test go into a list built
 * from the sort directives and MaximumRowCount. Once that list is finalised, the largest values
 * across its rows are copied onto every row as overall figures. Any exception is logged and yields
 * an empty collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.Client.Model.CodeCoverage.Indexes.Line;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Client.Settings;
using nCrunch.Client.UI.HotSpots.Rows;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Core.Settings;
using nCrunch.TestExecution;

namespace nCrunch.Client.UI.HotSpots
{
    /// <summary>
    /// TotalNumberOfRows and DataIsLimited describe the most recent CreateHotSpotsData call, so
    /// read them only after it returns.
    /// </summary>
    public class HotSpotsLineRowsGenerator : BaseHotSpotsRowGenerator
    {
        private readonly IHotSpotsProgressUpdater _hotSpotsProgressUpdater;

        /// <summary>
        /// Passed to the row list as its limit when each run starts.
        /// </summary>
        public int MaximumRowCount { get; set; } = 1000;
        /// <summary>
        /// An empty array turns off grid-based filtering; any entry makes each run walk the
        /// solution tree to collect the selected code members.
        /// </summary>
        public string[] SelectedRowIds { get; set; } = new string[0];

        public HotSpotsLineRowsGenerator(IHotSpotsProgressUpdater progressUpdater)
        {
            _hotSpotsProgressUpdater = progressUpdater;
        }

        public bool DataIsLimited { get; set; }
        /// <summary>
        /// When null, every covering test counts. Otherwise only coverage points whose test name is
        /// in the set count, so points with no test are dropped.
        /// </summary>
        public HashSet<TestName> ShowCoverageForTheseTests { get; set; }
        /// <summary>
        /// Incremented before each row is added to the row list, so it counts qualifying rows
        /// regardless of the row limit.
        /// </summary>
        public int TotalNumberOfRows { get; set; }

        public TreeGridRowCollection CreateHotSpotsData(IList<DataSortDirective> dataSortDirectives, TreeGridRowCollection solutionRowCollection)
        {
            try
            {
                var showExcludedComponents = ServiceLocator.Get<ClientSettings>().HotSpotsTreeShowExcludedComponents.Get<bool>();
                var hotSpotsLineExclusions = ServiceLocator.Get<HotSpotsLineExclusionListTracker>();
                // We have to fetch all data first in order to be able to sort it properly
                var rows = new LimitedTreeGridRowList<HotSpotsTreeRow>(dataSortDirectives, MaximumRowCount);
                // Reset here because both values persist from the previous call on this instance.
                TotalNumberOfRows = 0;
                DataIsLimited = false;

                var isFilteringRequiredForUi = SelectedRowIds.Length > 0;
                var uiFilteredCodeMemberIds = new List<MemberId>();

                if (isFilteringRequiredForUi)
                {
                    findMembersToFilterThatAreSelectedInTheSolutionGrid(solutionRowCollection, uiFilteredCodeMemberIds);
                }

                var model = GetModelData();
                var modelComponents = ApplicableComponents(model);
                // With no applicable components there is nothing to cover, so an empty collection
                // is returned rather than an error.
                if (modelComponents == null || modelComponents.Length == 0)
                {
                    return new TreeGridRowCollection(new List<TreeGridRow>(0));
                }

                var codeMembers = getCodeMembers(modelComponents, isFilteringRequiredForUi, uiFilteredCodeMemberIds).Select(c => new
                {
                    CodeMember = c,
                    DocumentSource = new DirectDocumentSource(c, model.CoverageDatabase)
                }).ToList();

                if (!codeMembers.Any())
                {
                    return new TreeGridRowCollection(new List<TreeGridRow>(0));
                }
                // The ratio turns a running line count into a percentage. For example, 200 total
                // lines gives 0.5 per line, and a zero total gives a ratio of 0 instead of
                // dividing by zero.
                var totalLineCount = codeMembers.Sum(d => d.DocumentSource.LineCount);
                decimal percentageRatio = (totalLineCount == 0) ? 0 : (100m / totalLineCount);
                // The counter starts at 1 and adds each member's lines before the percent is
                // computed. For two 100-line members, the first reports 101*0.5=50.5, which
                // Convert.ToInt32 rounds to 50, and the second reports 100.5, which rounds to 100.
                var currentCodeMemberCounter = 1;
                uint x = 0;
                foreach (var item in codeMembers)
                {
                    currentCodeMemberCounter += item.DocumentSource.LineCount;
                    var percent = Convert.ToInt32(percentageRatio * currentCodeMemberCounter);
                    // Limit GUI updates to get more throughput
                    if (x++ % 3 == 0)
                        _hotSpotsProgressUpdater.UpdateProgress(percent);

                    var codeMemberText = item.CodeMember.Content.SplitByLineEndings();
                    // Copied to a list so each matched exclusion can be removed, which shrinks the
                    // search for later lines.
                    var hotSpotsLineExclusionsForCodeMember = hotSpotsLineExclusions.GetExclusionsForCodeMember(item.CodeMember).ToList();

                    // Coverage points currently appear with zero indexing (e.g. first line is zero) so we adjust by one when showing the actual line
                    for (int lineIndex = 0; lineIndex < item.DocumentSource.LineCount; lineIndex++)
                    {
                        IEnumerable<IVisibleLineCoveragePoint> linePoints = item.DocumentSource.GetLineCoveragePoints(lineIndex);
                        if (linePoints == null)
                        {
                            continue;
                        }

                        if (ShowCoverageForTheseTests != null)
                        {
                            linePoints = linePoints.Where(t => t?.GetTest() != null && ShowCoverageForTheseTests.Contains(t.GetTest().TestName));
                        }

                        // Exclusions are matched on the zero-based line index, and only the first
                        // match is removed. Removing a null (no match) leaves the list unchanged.
                        var codeMemberExclusion = hotSpotsLineExclusionsForCodeMember.FirstOrDefault(ce => ce.LineNumber == lineIndex);
                        hotSpotsLineExclusionsForCodeMember.Remove(codeMemberExclusion);

                        // The row id pairs the member id with the zero-based index, while
                        // LineIndex is shown one-based. Lines past the end of the split text get
                        // empty LineText.
                        var hotSpotRow = new HotSpotsTreeRow(item.CodeMember.Id + "-" + lineIndex, codeMemberExclusion != null)
                        {
                            LineIndex = lineIndex+1,
                            Source = item.DocumentSource.FilePath,
                            Component = item.CodeMember.Component.UniqueName.ToString(),
                            LineText = codeMemberText.Length > lineIndex ? codeMemberText[lineIndex].Trim() : ""
                        };

                        // Excluded rows are skipped before their tests are tallied, so they add
                        // nothing to TotalNumberOfRows or the overall figures.
                        if (!showExcludedComponents && hotSpotRow.IsExcludedFromAggregation)
                        {
                            continue;
                        }

                        uint testCountForLine = 0;
                        testCountForLine = processCoveringTestsForTheCurrentLine(linePoints, hotSpotRow, testCountForLine);

                        // Lines with no counted test produce no row. The average is the total over
                        // the count, for example 300 ms across 3 tests gives 100 ms.
                        if (testCountForLine != 0)
                        {
                            hotSpotRow.AverageExecutionTimeInMilliseconds = (double)hotSpotRow.TotalExecutionTimeInMilliseconds / testCountForLine;
                            TotalNumberOfRows++;
                            rows.Add(hotSpotRow);
                        }
                    }
                }
                // Must finalise the rows collection
                rows.Finalise();

                // Read after Finalise so it reflects the final contents of the row list.
                DataIsLimited = rows.DataIsLimited;

                aggregateDataForRelativeTimeSpans(rows);

                return new TreeGridRowCollection(rows.Cast<TreeGridRow>().ToList());
            }
            catch (Exception ex)
            {
                // Logged as diagnostic only; the caller still gets a usable empty collection.
                ServiceLocator.Get<IErrorHandler>().LogException(ex, ErrorCategory.Diagnostic);
                return new TreeGridRowCollection(new List<TreeGridRow>(0));
            }
        }

        /// <summary>
        /// Takes the largest total, largest average and largest maximum across the rows kept in the
        /// list. These are stored on every row as a common scale, and the average is rounded to a
        /// whole millisecond. An empty list leaves the rows untouched.
        /// </summary>
        private static void aggregateDataForRelativeTimeSpans(LimitedTreeGridRowList<HotSpotsTreeRow> rows)
        {
            if (rows.Any())
            {
                uint totalTime = rows.Max(r => r.TotalExecutionTimeInMilliseconds);
                double averageTime = rows.Max(r => r.AverageExecutionTimeInMilliseconds);
                uint maxTime = rows.Max(r => r.MaxExecutionTimeInMilliseconds);
                rows.Do(r =>
                {
                    r.OverallTotalExecutionTime = totalTime;
                    r.OverallAverageExecutionTime = Convert.ToUInt32(averageTime);
                    r.OverallMaximumExecutionTime = maxTime;
                });
            }
        }

        /// <summary>
        /// Points with no test, with no execution output or with a removed test are skipped. A test
        /// counts as out-of-date if flagged so or if any task is currently executing it. Each
        /// counted point adds its time to the total, can raise the maximum, and increments the
        /// count, which is returned for averaging.
        /// </summary>
        private static uint processCoveringTestsForTheCurrentLine(IEnumerable<IVisibleLineCoveragePoint> linePoints, HotSpotsTreeRow hotSpotRow, uint testCountForLine)
        {
            foreach (var p in linePoints)
            {
                if (p == null)
                {
                    continue;
                }

                var test = p.GetTest();
                var executionOutput = test?.ExecutionOutput;
                if (executionOutput != null && ! test.IsRemoved)
                {
                    var executionTimeInMilliseconds = p.GetExecutionTime();

                    var isOutOfDate = test.IsOutOfDate.Value || test.NumberOfTasksExecutingThisTest > 0;
                    if (isOutOfDate && executionOutput.IsPass)
                        hotSpotRow.NumberOfOutOfDatePassingTests++;
                    else if (executionOutput.IsPass)
                        hotSpotRow.NumberOfCurrentPassingTests++;
                    else if (isOutOfDate)
                        hotSpotRow.NumberOfOutOfDateFailingTests++;
                    else
                        hotSpotRow.NumberOfCurrentFailingTests++;

                    hotSpotRow.TotalExecutionTimeInMilliseconds += executionTimeInMilliseconds;
                    if (executionTimeInMilliseconds > hotSpotRow.MaxExecutionTimeInMilliseconds)
                        hotSpotRow.MaxExecutionTimeInMilliseconds = executionTimeInMilliseconds;
                    testCountForLine++;
                }
            }
            return testCountForLine;
        }

        /// <summary>
        /// Only the first root row is examined, and its own selection state seeds the recursive
        /// walk.
        /// </summary>
        private void findMembersToFilterThatAreSelectedInTheSolutionGrid(TreeGridRowCollection solutionRowCollection, ICollection<MemberId> uiFilteredCodeMemberIds)
        {
            if (solutionRowCollection != null && solutionRowCollection.RootRows.Any())
            {
                var rootNode = solutionRowCollection.RootRows.First();
                determineIfRowIsFiltered(rootNode, SelectedRowIds.Contains(rootNode.Id), uiFilteredCodeMemberIds);
            }
        }

        /// <summary>
        /// A member is kept only if its CodeMember has a file path and its id string is not in the
        /// exclusion setting. When grid filtering is on, its id must also have been collected from
        /// the grid.
        /// </summary>
        private static IEnumerable<ModelCodeMember> getCodeMembers(ModelComponent[] modelComponents, bool uiFilterRequired, ICollection<MemberId> uiFilteredCodeMemberIds)
        {
            var excludedCodeMembers = ServiceLocator.Get<ClientSettings>().HotSpotsExclusionList.Get<HotSpotsExclusions>();
            return modelComponents.SelectMany(c => c.CodeMembers)
                .Where(c => c.CodeMember?.FilePath != null && !excludedCodeMembers.Contains(c.Id.ToString()) && (!uiFilterRequired || uiFilteredCodeMemberIds.Contains(c.Id)))
                .ToList();
        }

        /// <summary>
        /// Selection flows downward: once a row is selected, every code member row beneath it is
        /// collected. Unselected rows are still walked because a selected row may sit deeper.
        /// </summary>
        private void determineIfRowIsFiltered(TreeGridRow parentRow, bool isSelected, ICollection<MemberId> uiFilteredCodeMemberIds)
        {
            foreach (var row in parentRow.ChildRows)
            {
                if (SelectedRowIds.Contains(row.Id) || isSelected)
                {
                    if (row is HotSpotsCodeMemberRow codeMemberRow)
                        uiFilteredCodeMemberIds.Add(new MemberId(codeMemberRow.Id));
                    determineIfRowIsFiltered(row, true, uiFilteredCodeMemberIds);
                }
                else
                {
                    determineIfRowIsFiltered(row, false, uiFilteredCodeMemberIds);
                }
            }
        }
    }
}

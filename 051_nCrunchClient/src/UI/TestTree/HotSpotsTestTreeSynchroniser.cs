/*
 * Builds the hot-spots rows for one test whenever a data request event arrives on the thread pool,
 * then publishes them back with the test name. For each dependency component of the test, it walks
 * that test's chain of line coverage points and turns each covered line into a row. Each row
 * carries the trimmed source text, an exclusion flag and the execution time. The sort order is
 * kept in a static cache that is rebuilt when the sort-order setting changes. Any exception while
 * building the rows is logged, and the result is then an empty collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model.CodeCoverage.Indexes;
using nCrunch.Client.Model.CodeCoverage.Indexes.Line;
using nCrunch.Client.Settings;
using nCrunch.Client.UI.HotSpots;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Core;
using nCrunch.Core.Settings;
using nCrunch.TestExecution;

namespace nCrunch.Client.UI.TestTree
{
	public class HotSpotsTestTreeSynchroniser
	{
		#region fields
		/// <summary>
		/// Shared by every instance. It stays null until first read through the property or until
		/// the setting-changed handler fills it.
		/// </summary>
		private static IList<DataSortDirective> _hotSpotsDataSortDirectives;
		#endregion

		public HotSpotsTestTreeSynchroniser()
		{
			// The subscription is keyed to the sort-order setting's id, so only that setting
			// rebuilds the cached directives.
			EventRouter.SubscribeTo<SettingValueChangedEvent>(
				e => _hotSpotsDataSortDirectives = getDataSortDirectives(),
				EventSubscriptionThread.ThreadPool,
				ServiceLocator.Get<ClientSettings>().HotSpotsTestsWindowTreeSortOrder.Id);

			EventRouter.SubscribeTo<HotSpotsDataRequestedEvent>(
				testWindowHotSpotDataRequested,
				EventSubscriptionThread.ThreadPool);
		}

		/// <summary>
		/// Lazily fills the cache on first use when no setting change has populated it yet.
		/// </summary>
		public static IList<DataSortDirective> HotSpotHotSpotsDataSortDirectives => 
			_hotSpotsDataSortDirectives ?? (_hotSpotsDataSortDirectives = getDataSortDirectives());

		private void testWindowHotSpotDataRequested(HotSpotsDataRequestedEvent hotSpotsDataRequestedEvent)
		{
			EventRouter.Publish(
				new HotSpotsDataProvidedEvent(
					createHotSpotsRow(
						hotSpotsDataRequestedEvent.TestName), hotSpotsDataRequestedEvent.TestName));
		}

		private static TreeGridRowCollection createHotSpotsRow(TestName testName)
		{
			try
			{
				var clientSettings = ServiceLocator.Get<ClientSettings>();

				var hotSpotsRows = new List<HotSpotsTestWindowTreeRow>();
				var showExcludedComponents = clientSettings.HotSpotsTreeShowExcludedComponents.Get();
				var lineExclusionListTracker = ServiceLocator.Get<HotSpotsLineExclusionListTracker>();
				var showTestsProjects = clientSettings.HotSpotsTreeShowTestProjects.Get();

				var modelRepository = ServiceLocator.Get<Model.IModelDataStore>();
				// Uses the first test with a matching name. An unknown name gives an empty
				// collection, not an error.
				var modelTest = modelRepository.AllTests.FirstOrDefault(t => t.TestName == testName);

				if (modelTest == null)
					return new TreeGridRowCollection(new List<TreeGridRow>(0));

				// When test projects are hidden, a component is kept only if it has a test
				// framework selection and is not a test project.
				foreach (var dependency in modelTest.SnapshotComponent.GetFlattenedDependencies().AllDependencies.Where(c => showTestsProjects || (c.TestFrameworkSelection != null && !c.IsTestProject)))
				{
					CoveragePoint currentPoint;

					var unqiueName = dependency.UniqueName;

					try
					{
						currentPoint = modelRepository.CoverageDatabase.GetLineCoverageForTest(modelTest, dependency.UniqueName).FirstPoint;
					}
					catch
					{
						//The component is out of sync so no coverage for it is tracked
						continue;
					}

					MemberId currentProjectId = MemberId.Empty;
					string[] currentLines = new string[0];
					string currentComponentName = "";
					List<HotSpotsLineExclusionListTracker.MappedExclusion> memberExclusions = null;

					while (currentPoint != null)
					{
						FilePath filePath = currentPoint.CodeMember.FilePath;
						// Splitting the content and loading exclusions is costly. It is redone
						// only when the point moves to a different code member, or on the first
						// point while memberExclusions is still null.
						if (currentProjectId == MemberId.Empty || currentProjectId != currentPoint.CodeMember.Id || memberExclusions == null)
						{
							currentProjectId = currentPoint.CodeMember.Id;
							currentLines = currentPoint.CodeMember.Content.SplitByLineEndings();
							currentComponentName = unqiueName.ToString();
							memberExclusions = lineExclusionListTracker.GetExclusionsForCodeMember(currentPoint.CodeMember).ToList();
						}

						int lineIdx = currentPoint.LineIndex;

						// A line index past the end of the split content gives an empty line text
						// rather than an out-of-range error.
						var lineText = currentLines.Length > lineIdx ? currentLines[lineIdx].Trim() : "";

						// The member id plus the zero-based index, e.g. member "M" at index 4
						// gives "M-4".
						string id = currentPoint.CodeMember.Id + "-" + lineIdx;

						var exclusionEntry = memberExclusions.FirstOrDefault(ce => ce.LineNumber == lineIdx);

						// Consumes the matched entry so it can mark only one row while this
						// member's list stays cached. When nothing matched, removing null leaves
						// the list unchanged.
						memberExclusions.Remove(exclusionEntry);

						var hotSpotRow = new HotSpotsTestWindowTreeRow(id, exclusionEntry != null)
						{
							LineIndex = lineIdx + 1,
							Source = filePath,
							Component = currentComponentName,
							LineText = lineText,
						};

						// Excluded lines are dropped unless the show-excluded setting is on. Rows
						// that are dropped never get a time.
						if (showExcludedComponents || !hotSpotRow.IsExcludedFromAggregation) 
						{
							hotSpotsRows.Add(hotSpotRow);

							// Time is set only for a test that has execution output and is not
							// removed, and only from line coverage points. Other rows keep 0.
							if (modelTest.ExecutionOutput != null && !modelTest.IsRemoved)
							{
								if (currentPoint is LineCoveragePoint p)
								{
									hotSpotRow.TotalExecutionTimeInMilliseconds = p.ExecutionTime;
								}
							}
						}

						currentPoint = currentPoint.NextPointForSameTest;
					}
				}

				if (hotSpotsRows.Any())
				{
					// The slowest row becomes every row's overall time, so each row's relative
					// time is measured against the maximum. For example, rows of 40 and 10 ms both
					// get an overall time of 40.
					var totalTime = hotSpotsRows.Max(r => r.TotalExecutionTimeInMilliseconds);
					hotSpotsRows.Do(r => r.OverallTotalExecutionTime = totalTime);
				}
				// Sorted with the cached directives, which creates the cache here if it is still
				// empty.
				var domainCollection = new TreeGridRowCollection(
					hotSpotsRows
						.OrderBy(x => x, new TreeGridRowComparer(HotSpotHotSpotsDataSortDirectives))
						.Cast<TreeGridRow>()
						.ToList());
				return domainCollection;
			}
			catch (Exception e)
			{
				ServiceLocator.Get<IErrorHandler>().LogException(e);
				return new TreeGridRowCollection(new List<TreeGridRow>(0));
			}
		}

		private static IList<DataSortDirective> getDataSortDirectives() => 
			ServiceLocator.Get<ClientSettings>().HotSpotsTestsWindowTreeSortOrder.Get().GetDataSortDirectives(typeof(HotSpotsTestWindowTreeRow));
	}
}

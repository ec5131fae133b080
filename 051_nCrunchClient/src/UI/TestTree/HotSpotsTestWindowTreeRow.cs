/*
 * A tree-grid row for one covered source line in the hot-spots view. The display attributes set
 * each column's width and order, and some columns are hidden by default. The relative execution
 * time is rebuilt whenever either of its two inputs changes.
 */
using System;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common.IO;

namespace nCrunch.Client.UI.TestTree
{
	[Serializable]
	public class HotSpotsTestWindowTreeRow : TreeGridRow
	{
		public HotSpotsTestWindowTreeRow(string id, bool isExcludedFromAggregation) : base(id)
		{
			IsExcludedFromAggregation = isExcludedFromAggregation;
		}

		private uint _overallTotalExecutionTime;
		private uint _totalExecutionTimeInMilliseconds;

		public override int PrimaryImageIndex => -1;

		public bool IsUpdating { get; set; }

		public bool IsOutOfDate { get; set; }

		public uint OverallTotalExecutionTime
		{
			get => _overallTotalExecutionTime;
			// Both setters rebuild TotalExecutionTime, so they can be set in either order. After
			// own time 10 and overall time 40, the result is RelativeTimeSpan(10, 40).
			set
			{
				_overallTotalExecutionTime = value;
				TotalExecutionTime = new RelativeTimeSpan(_totalExecutionTimeInMilliseconds, _overallTotalExecutionTime);
			}
		}

		public uint TotalExecutionTimeInMilliseconds
		{
			get => _totalExecutionTimeInMilliseconds;
			set
			{
				_totalExecutionTimeInMilliseconds = value;
				TotalExecutionTime = new RelativeTimeSpan(_totalExecutionTimeInMilliseconds, _overallTotalExecutionTime);
			}
		}

		[DisplayAsRelativeTimeSpan(100, 1), Title("Total Execution Time")]
		public RelativeTimeSpan TotalExecutionTime { get; set; }

		[DisplayAsString(200, 2), Title("Location")]
		public string Location => $"{Source.GetFileName()}: line {LineIndex}";

		[DisplayAsString(150, 3), Title("Line Text")]
		public string LineText { get; set; }

		[DisplayAsString(100, 4), InvisibleByDefault]
		public string Component { get; set; }

		[DisplayAsString(100, 5), InvisibleByDefault]
		public FilePath Source { get; set; }

		[DisplayAsString(50,  6), InvisibleByDefault]
		[Title("Line index")]
		public int LineIndex { get; set; }
		[Title("Is Excluded From Aggregation")]
		[DisplayAsString(300, 7), InvisibleByDefault]
		public bool IsExcludedFromAggregation { get; }

	}
}

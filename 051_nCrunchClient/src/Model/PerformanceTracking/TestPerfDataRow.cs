/*
 * Grid row for one execution step or gap, holding its times, duration and significance, with a
 * text dump of the row and all its descendants.
 */
using System;
using System.Linq;
using System.Text;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;

namespace nCrunch.Client.Model.PerformanceTracking
{
	[Serializable]
	public class TestPerfDataRow : TreeGridRow
	{
		/// <summary>
		/// Writes one line per row, indented by nesting level, then recurses into children in start
		/// order regardless of the grid's sort.
		/// </summary>
		private void dumpPerfData(StringBuilder sb, int nestLevel)
		{
			sb.AppendLine($"{"  ".Duplicate(nestLevel)}{(StoppedAt - StartedAt).FormatToString()} {Step}        ({StartedAt.ToString("hh:mm:ss.fff")}-{StoppedAt.ToString("hh:mm:ss.fff")})");
			foreach (var child in ChildRows.OfType<TestPerfDataRow>().OrderBy(c => c.StartedAt))
				child.dumpPerfData(sb, nestLevel + 1);
		}

		public TestPerfDataRow(string id)
			: base(id)
		{
		}

		[DisplayAsString(600, 0)]
		public string Step { get; set; }

		[DisplayAsRelativeTimeSpan(150, 1)]
		[Title("Duration")]
		public RelativeTimeSpan Duration => new RelativeTimeSpan((uint)DurationTimeSpan.TotalMilliseconds, OverallMaximumExecutionTime);

		[DisplayAsString(100, 2, "HH:mm:ss.fff")]
		[Title("Time Span")]
		[InvisibleByDefault]
		public TimeSpan DurationTimeSpan { get; set; }

		[DisplayAsString(100, 3, "HH:mm:ss.fff")]
		[Title("Started At")]
		public DateTime StartedAt { get; set; }

		[DisplayAsString(100, 4, "HH:mm:ss.fff")]
		[Title("Finished At")]
		public DateTime StoppedAt { get; set; }

		public uint OverallMaximumExecutionTime { get; set; }

		/// <summary>
		/// Whole percentage of the parent's span that this row covers, set by
		/// PerformanceTreeBuilder.
		/// </summary>
		public int Significance { get; set; }

		public override string ToString() => $"{Step} ({DurationTimeSpan.FormatToString()})";

		public string DumpPerfData()
		{
			var sb = new StringBuilder();
			dumpPerfData(sb, 0);
			return sb.ToString();
		}
	}
}

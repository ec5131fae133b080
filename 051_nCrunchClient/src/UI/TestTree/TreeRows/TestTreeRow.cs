/*
 * Provides the shared base for rows of the test tree grid: the column values shown for each row,
 * the status text and the icons. A row's status string is built once through the subclass's
 * getStatusString and cached in _status. Parent rows derive their primary icon by folding child
 * icons through a fixed precedence list. The secondary icon comes from the pinned, prioritised and
 * impacted flags. ApplyStructureDependentValues labels a row with a test count summed recursively
 * over its children.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.UI.ContextualCommands;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;
using nCrunch.Core.Grid;

namespace nCrunch.Client.UI.TestTree.TreeRows
{
	public abstract class TestTreeRow : TreeGridRow
	{
		protected TimeSpan? _lastExecutionTime;
		protected TimeSpan? _expectedExecutionTime;
		protected TimeSpan? _totalExecutionTime;
		protected TimeSpan? _cumulativeBuildTime;
		protected DateTime? _lastRun;
		protected string _lastRunString;
		/// <summary>
		/// Cached result of getStatusString, filled on the first read of Status.
		/// </summary>
		protected string _status;

		/// <summary>
		/// When two statuses are combined, the earlier entry wins, so running and failing states
		/// outrank passes. Ignored, and any status missing from this list, makes GetHighestStatus
		/// throw.
		/// </summary>
		private static readonly ModelTestStatus[] statusInheritencePrecedence = new[]
		{
			ModelTestStatus.RunningForFirstTime,
			ModelTestStatus.FailAndRunning,
			ModelTestStatus.FailAndOutOfDate,
			ModelTestStatus.BuildFailed,
			ModelTestStatus.Fail,
			ModelTestStatus.NotRun,
			ModelTestStatus.PassAndRunning,
			ModelTestStatus.PassAndOutOfDate,
			ModelTestStatus.Pass
		};

		public abstract object GetContextualObject();
		public abstract VisualTraceOutput GetTraceOutput();

		protected abstract string getStatusString();

		protected TestTreeRow(TreeGridRow parent, string id)
			: base(id)
		{
			Parent = parent;
		}

		public virtual void Refresh()
		{
		}

		/// <summary>
		/// Collects each row's contextual object, such as the UIWarning of a warning row, into one
		/// context for commands run on the selection.
		/// </summary>
		public static CommandContext GetCommandContextForNodes(IEnumerable<TestTreeRow> nodes)
		{
			var context = new CommandContext();
			context.AddObjects(nodes.Select(n => n.GetContextualObject()));
			return context;
		}

		public TestTreeRow GetRow(string nodeName)
		{
			// SingleOrDefault returns null when no child has the name and throws when more than
			// one does.
			return ChildRows.Cast<TestTreeRow>().SingleOrDefault(n => n.Name == nodeName);
		}

		protected static ModelTestStatus GetHighestStatus(ModelTestStatus status1, ModelTestStatus status2)
		{
			// Returns whichever argument appears first in the precedence list; for example, Fail
			// and PassAndRunning give Fail, because Fail comes earlier.
			foreach (var p in statusInheritencePrecedence)
				if (p == status1 || p == status2)
					return p;

			throw new ApplicationException("Unknown status value - cannot establish precedence");
		}

		public override string PrimaryImageToolTip
		{
			get { return Status; }
			// The setter discards its value, so the tooltip always mirrors Status.
			set {}
		}

		public DateTime PerfDataStartTime
		{
			get;
			set;
		}

		[DisplayAsString(600, 0)]
		public string Name 
		{ 
			get; 
			protected set; 
		}

		[DisplayAsString(150, 1)]
		public string Status
		{
			get
			{
				if (_status == null)
					_status = getStatusString();

				return _status;
			}
		}

		[DisplayAsString(220, 2, "HH:mm:ss.fff"), InvisibleByDefault, Title("Cumulative Build Time")]
		public TimeSpan? CumulativeBuildTime
		{
			get { return _cumulativeBuildTime; }
		}

		[DisplayAsString(180, 3, "HH:mm:ss.fff"), Title("Last Execution Time")]
		public TimeSpan? LastExecutionTime
		{
			get { return _lastExecutionTime; }
		}

		[DisplayAsString(180, 4, "HH:mm:ss.fff"), InvisibleByDefault, Title("Expected Execution Time")]
		public TimeSpan? ExpectedExecutionTime
		{
			get { return _expectedExecutionTime; }
		}

		[DisplayAsString(180, 5, "HH:mm:ss.fff"), InvisibleByDefault, Title("Total Execution Time")]
		public TimeSpan? TotalExecutionTime
		{
			get { return _totalExecutionTime; }
		}

		[DisplayAsString(220, 6), InvisibleByDefault, Title("Server From Last Execution")]
		public GridNodeId GridNodeExecutedOn
		{
			get;
			set;
		}

		[DisplayAsString(160, 7), Title("Server")]
		public GridNodeId GridNode
		{
			get;
			set;
		}

		[DisplayAsString(100, 8), InvisibleByDefault, Title("Is Pinned")]
		public bool IsPinned
		{
			get;
			protected set;
		}

		[DisplayAsString(100, 9), InvisibleByDefault, Title("Is Impacted")]
		public bool IsImpacted
		{
			get;
			protected set;
		}

		[DisplayAsString(100, 10), InvisibleByDefault, Title("Is Prioritised")]
		public bool IsPrioritised
		{
			get;
			protected set;
		}

		[DisplayAsString(250, 11), InvisibleByDefault]
		public string Categories
		{
			get;
			protected set;
		}

		[DisplayAsString(150, 12, "HH:mm:ss"), InvisibleByDefault, Title("Last Run/Build Time")]
		public DateTime? LastRun
		{
			get { return _lastRun; }
		}

		/// <summary>
		/// Returns the same value as LastRun, shown with a date format instead of a time format.
		/// </summary>
		[DisplayAsString(150, 12, "yyyy-MMM-dd"), InvisibleByDefault, Title("Last Run/Build Date")]
		public DateTime? LastRunDate
		{
			get { return _lastRun; }
		}

		public override int SecondaryImageIndex
		{
			get
			{
				return mapSecondaryStatus();
			}
		}

		/// <summary>
		/// The result equals the sum of 1 for pinned, 2 for prioritised and 4 for impacted; for
		/// example, a row that is pinned and impacted gets 1 + 4 = 5.
		/// </summary>
		private int mapSecondaryStatus()
		{
			if (IsPinned && IsPrioritised && IsImpacted)
				return 7;

			if (IsPinned && IsPrioritised)
				return 3;

			if (IsPinned && IsImpacted)
				return 5;

			if (IsPrioritised && IsImpacted)
				return 6;

			if (IsPinned)
				return 1;

			if (IsPrioritised)
				return 2;

			if (IsImpacted)
				return 4;

			return 0;
		}

		protected void ApplyFormattingUsingChildRows()
		{
			// Ignored rows keep the Ignored icon whatever their children show, which also keeps
			// that status away from GetHighestStatus for this row.
			if (IsIgnored)
			{
				PrimaryImageIndex = (int)ModelTestStatus.Ignored;
				return;
			}

			// Pass is last in the precedence list, so it is a neutral start: a row with no
			// children ends as Pass, and any other child status replaces it.
			var status = ModelTestStatus.Pass;

			foreach (var child in ChildRows)
				status = GetHighestStatus((ModelTestStatus)((TestTreeRow) child).PrimaryImageIndex, status);

			PrimaryImageIndex = (int)status;
		}

		[DisplayAsString(250, 10), InvisibleByDefault, Title("Inclusively Used Resources")]
		public string InclusivelyUsedResources
		{
			get;
			protected set;
		}

		[DisplayAsString(250, 11), InvisibleByDefault, Title("Exclusively Used Resources")]
		public string ExclusivelyUsedResources
		{
			get;
			protected set;
		}

		public Hash TraceOutputHash
		{
			get;
			protected set;
		}

		[DisplayAsString(100, 12), InvisibleByDefault, Title("Is Ignored")]
		public bool IsIgnored
		{
			get;
			protected set;
		}

		[DisplayAsString(100, 12), InvisibleByDefault, Title("Is Atomic")]
		public bool IsAtomic
		{
			get;
			protected set;
		}

		[DisplayAsString(300, 13), InvisibleByDefault, Title("Fixture Name")]
		public string FixtureName
		{
			get;
			set;
		}

		[DisplayAsString(300, 14), InvisibleByDefault, Title("Shortened Name")]
		public string ShortenedName
		{
			get;
			protected set;
		}

		[DisplayAsString(500, 15), InvisibleByDefault, Title("Full Test Name")]
		public string FullTestName
		{
			get;
			set;
		}

		[DisplayAsString(100, 16), InvisibleByDefault, Title("Is Out of date")]
		public bool IsOutOfDate
		{
			get;
			protected set;
		}

		[DisplayAsString(100, 17), InvisibleByDefault, Title("Test Framework")]
		public string TestFramework
		{
			get;
			set;
		}

		[DisplayAsString(150, 18), InvisibleByDefault, Title("Is Explicit")]
		public bool IsExplicit
		{
			get;
			protected set;
		}

		[DisplayAsString(250, 19), InvisibleByDefault, Title("Required Capabilities")]
		public string RequiredCapabilities
		{
			get;
			protected set;
		}

		[DisplayAsString(250, 20), InvisibleByDefault, Title("Duplicated Dimension")]
		public string DuplicatedDimension
		{
			get;
			protected set;
		}

		[DisplayAsString(300, 21), InvisibleByDefault, Title("Exception Message")]
		public string ExceptionMessage
		{
			get;
			protected set;
		}

		[DisplayAsString(150, 22), InvisibleByDefault, Title("Thread Count")]
		public int ThreadCount
		{
			get;
			protected set;
		}

		[DisplayAsString(220, 22), InvisibleByDefault, Title("Is RDI Data Available")]
		public bool IsRdiDataAvailable
		{
			get;
			protected set;
		}

		public virtual int GetTotalTests()
		{
			var result = 0;

			// A row without children contributes 0 unless a subclass overrides this to count
			// itself.
			for (var i = 0; i < ChildRows.Count; i++)
				result += ((TestTreeRow) ChildRows[i]).GetTotalTests();

			return result;
		}

		public virtual void ApplyStructureDependentValues()
		{
			var count = GetTotalTests();
			// For example, 0 tests gives no annotation, 1 gives '(1 test)' and 3 gives '(3
			// tests)'.
			Annotation = count == 0 ? null : (count == 1 ? "(" + count + " test)" : "(" + count + " tests)");
		}

		public virtual void DoubleClick()
		{
		}

		/// <summary>
		/// Pinned is not included in the text; for example, Fail on a prioritised, impacted row
		/// reads 'Failed, Prioritised, Impacted'.
		/// </summary>
		protected string mapStatusString(ModelTestStatus status)
		{
			var text = mapPrimaryStatus(status);
			if (IsPrioritised) text += ", Prioritised";
			if (IsImpacted) text += ", Impacted";
			return text;
		}

		private string mapPrimaryStatus(ModelTestStatus status)
		{
			switch (status)
			{
				case ModelTestStatus.Fail: return "Failed";
				case ModelTestStatus.FailAndOutOfDate: return "Failed last run";
				case ModelTestStatus.FailAndRunning: return "Running (Failed last run)";
				case ModelTestStatus.Ignored: return "Ignored";
				case ModelTestStatus.NotRun: return "Pending";
				case ModelTestStatus.Pass: return "Passed";
				case ModelTestStatus.PassAndOutOfDate: return "Passed last run";
				case ModelTestStatus.PassAndRunning: return "Running (Passed last run)";
				case ModelTestStatus.RunningForFirstTime: return "Running (First time run)";
				// Statuses without a case, such as BuildFailed, map to an empty string, leaving
				// only any flag suffixes added by mapStatusString.
				default: return string.Empty;
			}
		}
	}
}

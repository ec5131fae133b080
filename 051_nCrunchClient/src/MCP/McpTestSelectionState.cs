/*
 * Stores the current selection as test IDs sorted by ordinal comparison. Set builds the selection
 * from a filter or from all loaded tests, applies the size cap and reports warnings.
 * GetTestDetails pages through the stored IDs. CreateSelector returns a selector that reads the
 * IDs only when ValidateSelection is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.Common;

namespace nCrunch.Client.MCP;

public class McpTestSelectionState
{
	public const int MaximumTestIds = 250000;
	public const int MaximumPageSize = 500;
	private string[] _testIds;
	/// <summary>
	/// This flag tells "no selection" apart from an empty one. A Set that matches nothing stores an
	/// empty array and still sets the flag.
	/// </summary>
	private bool _hasSelection;

	public void Clear()
	{
		_testIds = null;
		_hasSelection = false;
	}

	public McpTestSelection Set(McpTestSelector filter, bool allLoadedTests, IEnumerable<ModelTest> loadedTests)
	{
		// Exactly one of a filter or allLoadedTests must be supplied. A filter with no criteria is
		// rejected as well.
		if (allLoadedTests == (filter != null) || (filter != null && !filter.HasSelectionCriteria()))
			throw new UserException("Supply a nonempty filter OR allLoadedTests: true, not both.");

		// Take(MaximumTestIds + 1) stops at 250001 items before sorting, and the one extra item
		// reveals overflow. Ordinal sorting by UniqueId keeps page order stable between calls.
		var tests = loadedTests.Where(t => allLoadedTests || filter.Matches(t)).Take(MaximumTestIds + 1).OrderBy(t => t.TestName.UniqueId, StringComparer.Ordinal).ToArray();
		if (tests.Length > MaximumTestIds)
			throw new UserException($"The current test selection cannot contain more than {MaximumTestIds} loaded test nodes. Narrow the filter and try again.");
		var warnings = new List<string>();
		if (allLoadedTests || tests.Length >= 1000)
			warnings.Add("Broad selection: review matchedCount before mutation.");
		if (tests.Any(t => t.DiscoveryData.IsExplicit))
			warnings.Add("Selection contains explicit tests.");
		if (tests.Any(t => t.IsIgnored))
			warnings.Add("Selection contains ignored tests; normal engine execution eligibility still applies.");
		if (tests.Any(t => t.TestName.IsFixtureTest))
			warnings.Add("Selection includes fixture aggregate nodes.");
		if (tests.Length == 0)
			warnings.Add("Selection matched no loaded tests.");
		_testIds = tests.Select(t => t.TestName.UniqueId).ToArray();
		_hasSelection = true;
		// The sample is the first five tests in sorted ID order.
		return new McpTestSelection { MatchedCount = tests.Length, Sample = tests.Take(5).Select(t => new McpTest(t)).ToArray(), Warnings = warnings.ToArray() };
	}

	public McpTestSelector CreateSelector(Action validateGraph)
	{
		return new DeferredSelector(() => { validateGraph(); return getCurrentSelection(); });
	}

	public McpTestSelectionPage GetTestDetails(int startIndex, int maxCount, Func<string, McpTest> projectTest)
	{
		ValidatePaging(startIndex, maxCount);
		return McpTestSelectionPage.Create(getCurrentSelection(), projectTest, startIndex, maxCount);
	}

	public static void ValidatePaging(int startIndex, int maxCount)
	{
		if (startIndex < 0 || maxCount < 1 || maxCount > MaximumPageSize)
			throw new UserException($"startIndex must be nonnegative and maxCount must be between 1 and {MaximumPageSize}.");
	}

	private string[] getCurrentSelection()
	{
		if (!_hasSelection)
			throw new UserException("No current test selection exists for this engine session. Call SetTestSelection first.");
		return _testIds;
	}

	private class DeferredSelector : McpTestSelector
	{
		private readonly Func<string[]> _resolve;
		private HashSet<string> _testIds;

		public DeferredSelector(Func<string[]> resolve)
		{
			_resolve = resolve;
		}

		/// <summary>
		/// This must run before Matches. It copies the resolved IDs into a set, and resolving
		/// throws if validation cleared the selection.
		/// </summary>
		public override void ValidateSelection() => _testIds = new HashSet<string>(_resolve(), StringComparer.Ordinal);
		/// <summary>
		/// Reports filters as present even when the resolved ID set is empty.
		/// </summary>
		public override bool HasFilters() => true;
		public override bool Matches(ModelTest test)
		{
			if (_testIds is null)
				throw new InvalidOperationException("The current test selection must be validated on the core thread.");
			return _testIds.Contains(test.TestName.UniqueId);
		}
	}
}

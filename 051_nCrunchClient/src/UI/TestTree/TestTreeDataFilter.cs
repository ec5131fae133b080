/*
 * Combines the UI data filters with a search filter. An item passes only if every data filter
 * includes it and the search also matches. Pinned tests skip the data filters but still go through
 * the search. The collection methods chain lazy Where clauses and materialise the result at the
 * end.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model;

namespace nCrunch.Client.UI.TestTree
{
	public class TestTreeDataFilter
	{
		private readonly List<TestTreeUIFilter> _dataFilters = new List<TestTreeUIFilter>();
		private readonly TestTreeSearchFilter _searchFilter = new TestTreeSearchFilter();

		public TestTreeSearchFilter SearchFilter => _searchFilter;

		public List<TestTreeUIFilter> DataFilters => _dataFilters;

		public IList<ModelComponent> FilterComponents(IEnumerable<ModelComponent> components)
		{
			if (_dataFilters != null)
			{
				foreach (var filter in _dataFilters)
					components = components.Where(filter.ComponentIsIncluded);
			}

			return _searchFilter == null ? 
				components.ToList() : 
				_searchFilter.FilterComponents(components);
		}

		public bool FilterComponent(ModelComponent component)
		{
			if (_dataFilters != null)
			{
				foreach (var filter in _dataFilters)
				{
					if (!filter.ComponentIsIncluded(component))
						return false;
				}
			}

			return _searchFilter == null || _searchFilter.FilterComponent(component);
		}

		public IList<ModelTest> FilterTests(IEnumerable<ModelTest> tests)
		{
			if (_dataFilters != null)
			{
				foreach(var filter in _dataFilters)
				{
					var innerFilter = filter;
					// Each Where keeps its own filter, so all filters apply in sequence. A pinned
					// test passes each one.
					tests = tests.Where(t => t.IsPinned || innerFilter.TestIsIncluded(t));
				}
			}

			return _searchFilter == null ? 
				tests.ToList() : 
				_searchFilter.FilterTests(tests);
		}

		public bool FilterTest(ModelTest test)
		{
			if (_dataFilters != null)
			{
				foreach (var filter in _dataFilters)
				{
					// Returns at the first data filter that rejects an unpinned test, before the
					// search is checked.
					if (!test.IsPinned && !filter.TestIsIncluded(test))
						return false;
				}
			}

			return _searchFilter == null || _searchFilter.FilterTest(test);
		}
	}
}

/*
 * Matches test and component names against search text split on '*'. Each section must be found
 * after the previous one, because every match cuts the name down to the remainder. All-uppercase
 * sections match as camel-case capitals; other sections match as case-insensitive substrings.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model;

namespace nCrunch.Client.UI.TestTree
{
	public class TestTreeSearchFilter
	{
		public const string BaseFilterText = "(Search)";

		/// <summary>
		/// Inactive while the sections are empty or the first one is the "(Search)" placeholder.
		/// </summary>
		public bool IsSearchActive => _filterTextSections.Length != 0 && _filterTextSections[0] != BaseFilterText && _filterTextSections[0] != string.Empty;

		public void SetFilter(string filterText)
		{
			if (filterText.Length == 0)
				_filterTextSections = new string[0];

			// Empty sections are dropped, so "Foo**Bar" becomes ["Foo", "Bar"] and "*" alone
			// leaves no sections.
			_filterTextSections = filterText.Split('*').Where(s => s != string.Empty).ToArray();
		}

		public IList<ModelTest> FilterTests(IEnumerable<ModelTest> tests)
		{
			return IsSearchActive ?
				tests.Where(t => isMatchingFilter(t.LongDisplayName)).ToList() :
				tests.ToList();
		}

		public bool FilterTest(ModelTest test)
		{
			return !IsSearchActive || isMatchingFilter(test.LongDisplayName);
		}

		public IList<ModelComponent> FilterComponents(IEnumerable<ModelComponent> components)
		{
			return IsSearchActive ?
				components.Where(t => isMatchingFilter(t.DteName.ToString())).ToList() :
				components.ToList();
		}

		public bool FilterComponent(ModelComponent component)
		{
			return !IsSearchActive || isMatchingFilter(component.DteName);
		}

		private bool isMatchingFilter(string test)
		{
			foreach (var filter in _filterTextSections)
			{
				// Only letters count as uppercase, so a section such as "A1" is matched as a plain
				// substring instead.
				if (filter.All(char.IsUpper))
				{
					var endOfMatchingCamelCaseIndex = findEndOfMatchingCamelCaseString(test, filter);
					// A match ending at index 0 counts as no match, e.g. "A" against "Alpha".
					if (endOfMatchingCamelCaseIndex <= 0)
						return false;

					// The remainder starts at the last matched capital. "AB" against "AlphaBeta"
					// ends at index 5 and leaves "Beta".
					test = test.Substring(endOfMatchingCamelCaseIndex, test.Length - endOfMatchingCamelCaseIndex);
				}
				else
				{
					int index = test.IndexOf(filter, System.StringComparison.OrdinalIgnoreCase);

					if (index >= 0)
					{
						// Skips past the match so the next section must come later in the name.
						int newStartIndex = index + filter.Length;
						test = test.Substring(newStartIndex, test.Length - newStartIndex);
					}
					else
						return false;
				}
			}

			return true;
		}

		private int findEndOfMatchingCamelCaseString(string test, string filter)
		{
			string testCamelCaseTest = string.Empty;

			for (int i = 0; i < test.Length; i++)
			{
                if (char.IsUpper(test[i]))
				{
					testCamelCaseTest += test[i].ToString();
					// Capitals are collected while lowercase letters are skipped, and the check is
					// on the end of that string. So "AB" matches "XxAlphaBeta", with capitals
					// "XAB".
					if (testCamelCaseTest.EndsWith(filter))
						return i;
				}
			}

            return -1;
		}

		/// <summary>
		/// Starts as the placeholder, so search stays inactive until SetFilter is called.
		/// </summary>
		private string[] _filterTextSections = { BaseFilterText };
	}
}

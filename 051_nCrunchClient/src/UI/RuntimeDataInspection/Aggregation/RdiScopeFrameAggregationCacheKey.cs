/*
 * Serves as a dictionary key for scope frame aggregation results. Two keys are equal when the
 * selected line matches and the tests, filters and storage ids match position by position. The
 * storage ids of tests that have run are captured at construction. A test that runs again with a
 * new storage id therefore produces a different key, even with the same tests and line.
 */
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Client.UI.RuntimeDataInspection;
using nCrunch.Core.RuntimeDataInspection;

namespace nCrunch.Client.UI.RuntimeDataInspection.Aggregation
{
    public class RdiScopeFrameAggregationCacheKey
    {
        private readonly ModelTest[] _tests;
        private readonly RdiDataPointFilter[] _filters;
        private readonly SelectedDocumentLine _selectedLine;
        private readonly string[] _rdiStorageIds;

        public RdiScopeFrameAggregationCacheKey(ModelTest[] tests, RdiDataPointFilter[] filters, SelectedDocumentLine selectedLine)
        {
            _tests = tests;
            _filters = filters;
            _selectedLine = selectedLine;
            // Only tests with HasRun contribute ids, so a test that has not yet run adds nothing
            // here but still counts in _tests.
            _rdiStorageIds = tests.Where(t => t.HasRun).Select(t => t.ExecutionOutput.RdiStorageId).ToArray();
        }

        /// <summary>
        /// XOR makes the hash ignore order, while Equals compares by position. Reordered arrays
        /// hash alike but are unequal, which still keeps equal keys at equal hashes.
        /// </summary>
        public override int GetHashCode()
        {
            int currentCode = _selectedLine.GetHashCode();
            for (int i = 0; i < _tests.Length; i++)
            {
                currentCode ^= _tests[i].TestName.GetHashCode();
            }

            for (int i = 0; i < _filters.Length; i++)
            {
                currentCode ^= _filters[i].GetHashCode();
            }
            
            for (int i = 0; i < _rdiStorageIds.Length; i++)
            {
                currentCode ^= _rdiStorageIds[i].GetHashCode();
            }

            return currentCode;
        }

        public override bool Equals(object obj)
        {
            // A non-key argument makes the cast throw, and a null argument returns false.
            var otherKey = (RdiScopeFrameAggregationCacheKey)obj;
            if (otherKey == null)
                return false;

            if (!_selectedLine.Equals(otherKey._selectedLine) || _tests.Length != otherKey._tests.Length || _filters.Length != otherKey._filters.Length || _rdiStorageIds.Length != otherKey._rdiStorageIds.Length)
            {
                return false;
            }

            for (int i = 0; i < _tests.Length; i++)
            {
                // Tests are compared by reference, while the hash uses each test's TestName.
                if (_tests[i] != otherKey._tests[i])
                    return false;
            }

            for (int i = 0; i < _filters.Length; i++)
            {
                if (!_filters[i].Equals(otherKey._filters[i]))
                    return false;
            }

            for (int i = 0; i < _rdiStorageIds.Length; i++)
            {
                if (_rdiStorageIds[i] != otherKey._rdiStorageIds[i])
                    return false;
            }

            return true;
        }
    }
}

/*
 * Value key for an aggregation, made of its tests, its filters, the deduplication flag and the
 * storage ids of the tests that had run when the key was built. A re-run that changes a storage id
 * therefore gives a different key for the same tests. Equals compares the arrays element by
 * element in order. The hash XORs the elements, so it ignores order, and equal keys still hash
 * equally.
 */
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.Core.RuntimeDataInspection;

namespace nCrunch.Client.UI.RuntimeDataInspection
{
    public class RdiDataValueAggregationCacheKey
    {
        private readonly string[] _rdiStorageIds;

        public RdiDataValueAggregationCacheKey(ModelTest[] tests, RdiDataPointFilter[] filters, bool deduplicateValues)
        {
            Tests = tests;
            Filters = filters;
            // Only tests with HasRun contribute, so this array can be shorter than Tests and is
            // compared on its own length.
            _rdiStorageIds = tests.Where(t => t.HasRun).Select(t => t.ExecutionOutput.RdiStorageId).ToArray();
            DeduplicateValues = deduplicateValues;
        }

        public ModelTest[] Tests { get; }
        public RdiDataPointFilter[] Filters { get; }
        public bool DeduplicateValues { get; }

        /// <summary>
        /// XOR combining makes any value that appears twice cancel itself out; Equals settles any
        /// collisions this causes.
        /// </summary>
        public override int GetHashCode()
        {
            var hash = Filters.Length.GetHashCode();

            foreach (var rdiDataPointFilter in Filters)
            {
                hash = hash ^ rdiDataPointFilter.GetHashCode();
            }

            foreach (var modelTest in Tests)
            {
                hash = hash ^ modelTest.GetHashCode();
            }

            for (var index = 0; index < _rdiStorageIds.Length; index++)
            {
                hash = hash ^ _rdiStorageIds[index].GetHashCode();
            }

            hash = hash ^ DeduplicateValues.GetHashCode();

            return hash;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is RdiDataValueAggregationCacheKey otherKey))
            {
                return false;
            }

            // Length checks come first so the index loops below never run past the other key's
            // arrays.
            if (Tests.Length != otherKey.Tests.Length ||
                _rdiStorageIds.Length != otherKey._rdiStorageIds.Length ||
                Filters.Length != otherKey.Filters.Length)
            {
                return false;
            }

            for (var index = 0; index < Filters.Length; index++)
            {
                if (!Filters[index].Equals(otherKey.Filters[index]))
                {
                    return false;
                }
            }

            for (var index = 0; index < Tests.Length; index++)
            {
                if (Tests[index] != otherKey.Tests[index])
                {
                    return false;
                }
            }

            for (var index = 0; index < _rdiStorageIds.Length; index++)
            {
                // String != compares contents, so separately built keys with the same ids match.
                if (_rdiStorageIds[index] != otherKey._rdiStorageIds[index])
                {
                    return false;
                }
            }

            if (DeduplicateValues != otherKey.DeduplicateValues)
            {
                return false;
            }

            return true;
        }
    }
}

/*
 * Chooses how to present coverage for a set of code members. One member gets the direct source.
 * Otherwise, if any pair of members has a covering test in common, the deduplicated merge is used.
 * Failing both, the simplified merge is used.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;

namespace nCrunch.Client.Model.CodeCoverage.UI
{
    public static class DocumentSourceHelper
    {
        /// <summary>
        /// members is enumerated several times, by Count, First and the nested loops, so it should
        /// be a stable collection.
        /// </summary>
        public static ICoverageDocumentSource GetDocumentSource(IEnumerable<ModelCodeMember> members)
        {
            var modelDataStore = ServiceLocator.Get<IModelDataStore>();

            if (members.Count() == 1)
                return new DirectDocumentSource(members.First(), modelDataStore.CoverageDatabase);

            //If any two members share covering tests, use the 'deduplicated' merge
            foreach (var m1 in members)
            {
                foreach (var m2 in members)
                {
                    if (m1 != m2)
                    {
                        // Skips one ordering of each pair, which roughly halves the checks. Pairs
                        // with equal hash codes are still checked in both orders.
                        if (m1.GetHashCode() < m2.GetHashCode())
                            continue;

                        if (membersShareCoveringTests(modelDataStore, m1, m2))
                            return new DeduplicatedMergedDocumentSource(members, modelDataStore.CoverageDatabase);
                    }
                }
            }

            return new SimplifiedMergedDocumentSource(members, modelDataStore.CoverageDatabase);
        }

        /// <summary>
        /// Scans member1's tests against member2's set and stops at the first common test.
        /// </summary>
        private static bool membersShareCoveringTests(IModelDataStore modelDataStore, ModelCodeMember member1, ModelCodeMember member2)
        {
            var coveringTests1 = modelDataStore.CoverageDatabase.GetTestsCoveringCodeMember(member1);
            var coveringTests2 = modelDataStore.CoverageDatabase.GetTestsCoveringCodeMember(member2);

            foreach (var t in coveringTests1)
            {
                if (coveringTests2.Contains(t))
                    return true;
            }

            return false;
        }
    }
}

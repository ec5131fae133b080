/*
 * Collects, for one UI code member, which line indexes each covering test should stop covering,
 * then strips those lines from each test's covered-line list in the UI data store.
 * AddLineForRemoval can be called many times to build up per-test sets before RemoveLinesFromTests
 * applies them in one pass over each affected test's list.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.TestExecution;

namespace nCrunch.Client.Model
{
    internal class RemovableCoverageByTest
    {
        private UICodeMember _codeMember;
        private readonly IDictionary<TestId, HashSet<int>> _removableLinesByTestId = new Dictionary<TestId, HashSet<int>>();

        public RemovableCoverageByTest(UICodeMember codeMember)
        {
            _codeMember = codeMember;
        }

        public void AddLineForRemoval(IEnumerable<CoveringTestId> testIds, int lineIndex)
        {
            foreach (var t in testIds)
            {
                var removableLines = _removableLinesByTestId.TryGet(t.TestId);
                if (removableLines == null)
                {
                    removableLines = new HashSet<int>();
                    _removableLinesByTestId[t.TestId] = removableLines;
                }
                    
                // The set makes repeated additions of the same line for a test harmless.
                removableLines.Add(lineIndex);
            }
        }

        public void RemoveLinesFromTests()
        {
            var dataStore = ServiceLocator.Get<IUIDataStore>();

            foreach (var removableLine in _removableLinesByTestId)
            {
                var test = dataStore.GetTest(removableLine.Key);
                // Coverage is grouped by the member's component unique name; a test with no
                // coverage in that component is skipped.
                var coveredLines = test.CoveredLinesOfCodeByComponentUniqueName.TryGet(_codeMember.Component.SnapshotComponent.UniqueName);
                if (coveredLines == null)
                    continue;

                var link = coveredLines.FirstOrDefault();
                // The list is singly linked, so removal needs the link before the one being
                // removed; null means the head.
                NakedLinkedList<CoveredLine>.Link lastLink = null;

                while (link != null)
                {
                    // A line is removed only if it belongs to this exact code member instance and
                    // its index was marked for this test.
                    if (link.Item.UICodeMember == _codeMember && removableLine.Value.Contains(link.Item.MappedLineIndex))
                    {
                        coveredLines.Remove(lastLink, link);
                    }
                    else
                    {
                        // lastLink advances only past kept links: for A, B, C with B removed,
                        // Remove(A, B) runs and lastLink stays A when C is examined.
                        lastLink = link;
                    }

                    link = link.NextLink;
                }
            }
        }
    }
}

/*
 * Adds 200 to each pinned test, the same bonus a new test gets, so a pinned test that has never
 * run gains 400 in total.
 */
using nCrunch.Client.Model;
using nCrunch.Core;
using System.Collections.Generic;

namespace nCrunch.Client.TestPipeline.TestValuers
{
    public class PinnedTestValuer : ITestValuer
    {
        public void ValueTests(SnapshotComponent component, IList<TestInPipeline> tests)
        {
            foreach (var test in tests)
            {
                if (!test.Test.IsPinned)
                    continue;

                test.Value += 200;
            }
        }
    }
}

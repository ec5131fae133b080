/*
 * Adds 300 to each impacted test, the largest bonus of these valuers. Scores add up, so an
 * impacted test that failed gains 400.
 */
using System.Collections.Generic;
using nCrunch.Core;

namespace nCrunch.Client.TestPipeline.TestValuers
{
    public class ImpactedTestValuer : ITestValuer
    {
        public void ValueTests(SnapshotComponent component, IList<TestInPipeline> tests)
        {
            foreach (var test in tests)
            {
                if (!test.Test.IsImpacted.Value)
                    continue;

                test.Value += 300;
            }
        }
    }
}

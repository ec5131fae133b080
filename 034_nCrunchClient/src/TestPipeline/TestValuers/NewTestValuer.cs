/*
 * Adds 200 to each test that has not run yet. FailingTestValuer skips such tests, so this bonus
 * and the failure bonus never apply together.
 */
using nCrunch.Client.Model;
using nCrunch.Core;
using System.Collections.Generic;

namespace nCrunch.Client.TestPipeline.TestValuers
{
    public class NewTestValuer : ITestValuer
    {
        public void ValueTests(SnapshotComponent component, IList<TestInPipeline> tests)
        {
            foreach (var test in tests)
            {
                if (test.Test.HasRun)
                    continue;

                test.Value += 200;
            }
        }
    }
}

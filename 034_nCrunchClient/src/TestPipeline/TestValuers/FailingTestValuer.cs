/*
 * Adds 100 to each test whose last run failed. Tests that have never run are skipped, so their
 * execution output is never read.
 */
using nCrunch.Core;
using System.Collections.Generic;

namespace nCrunch.Client.TestPipeline.TestValuers
{
    public class FailingTestValuer : ITestValuer
    {
        public void ValueTests(SnapshotComponent component, IList<TestInPipeline> tests)
        {
            foreach (var test in tests)
            {
                if (!test.Test.HasRun)
                    continue;
                
                if (test.Test.ExecutionOutput.IsFail)
                    test.Value += 100;
            }
        }
    }
}

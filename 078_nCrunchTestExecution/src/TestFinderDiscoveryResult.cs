/*
 * Carries the outcome of one discovery pass: the discovered tests, the warnings with hint text and
 * the IDs of removed warnings. The constructor stores the lists it is given by reference, and the
 * private setters leave the constructor as the only place that assigns them.
 */
using System.Collections.Generic;
using nCrunch.Common.IO;
using nCrunch.TestExecution.Frameworks;

namespace nCrunch.TestExecution
{
    public class TestFinderDiscoveryResult
    {
        public TestFinderDiscoveryResult(List<DiscoveredTest> discoveredTests, List<WarningWithHintText> warningsWithHintText, List<WarningId> removedWarnings)
        {
            DiscoveredTests = discoveredTests;
            WarningsWithHintText = warningsWithHintText;
            RemovedWarnings = removedWarnings;
        }

        public List<DiscoveredTest> DiscoveredTests { get; private set; }
        public List<WarningWithHintText> WarningsWithHintText { get; private set; }
        public List<WarningId> RemovedWarnings { get; private set; }
    }
}

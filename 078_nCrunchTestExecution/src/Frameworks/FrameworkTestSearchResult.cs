/*
 * Result that ITestFrameworkDiscoverer.FindFrameworkTestsInAssembly returns: the framework tests
 * found, the warnings with hint text, and the ids of warnings to remove.
 */
using System.Collections.Generic;

namespace nCrunch.TestExecution.Frameworks
{
    public class FrameworkTestSearchResult
    {
        /// <summary>
        /// All three lists start empty rather than null, so callers can add items through the
        /// getters without creating the lists first.
        /// </summary>
        public FrameworkTestSearchResult()
        {
            FrameworkTests = new List<FrameworkTest>();
            WarningsWithHintText = new List<WarningWithHintText>();
            RemovedWarnings = new List<WarningId>();
        }

        public List<FrameworkTest> FrameworkTests { get; private set; }
        public List<WarningWithHintText> WarningsWithHintText { get; private set; }
        public List<WarningId> RemovedWarnings { get; private set; }
    }
}

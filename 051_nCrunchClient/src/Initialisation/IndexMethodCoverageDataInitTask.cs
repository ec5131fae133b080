/*
 * A queue task that adds every test to every component's reverse coverage indexes. CreateGroup
 * opens a static white progress task labelled for this work, and Run then does the indexing.
 */
using System.Collections.Generic;
using nCrunch.Client.Model;
using nCrunch.Client.ProgressReporting;
using nCrunch.Core;

namespace nCrunch.Client.Initialisation
{
    public class IndexMethodCoverageDataInitTask : InitQueueTask
    {
        private IList<ModelComponent> _components;
        private IList<ModelTest> _tests;

        public IndexMethodCoverageDataInitTask(IList<ModelComponent> components, IList<ModelTest> tests)
        {
            _tests = tests;
            _components = components;
        }

        public override InitQueueTaskGroup CreateGroup(ProgressReporter reporter)
        {
            return new InitQueueTaskGroup(reporter.BeginTask("Indexing method coverage data", ProgressTaskReportingStyle.Static, LightweightColor.Colors.White));
        }

        public override void Run()
        {
            // The nested loops make one call per pair of test and component, so 200 tests and 30
            // components give 6000 calls. If either list is empty, nothing is indexed.
            foreach (var test in _tests)
            {
                foreach (var component in _components)
                    component.AddTestToReverseCoverageIndexes(test);
            }
        }
    }
}

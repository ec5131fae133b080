/*
 * Wraps a discovered test with the data the pipeline needs to schedule it: the resources it
 * claims, the capabilities it requires, debugger use, timings and a score that valuers add to. The
 * constructor fixes resource usage from the snapshot config. Both hashes stay zero until
 * CalculateHashes runs, and it should run after ResourcesUsed and RequiredCapabilities are final,
 * since the grouping hash reads them.
 */
using nCrunch.Client.Model;
using nCrunch.Common;
using nCrunch.Core;
using nCrunch.Core.Processing;
using nCrunch.Core.Serialisation;
using nCrunch.TestExecution;
using System;

namespace nCrunch.Client.TestPipeline
{
    public class TestInPipeline
    {
        public TestInPipeline(UITest test, bool usesDebugger)
        {
            Test = test;
            UsesDebugger = usesDebugger;
            RequiredCapabilities = test.DiscoveryData.RequiredCapabilities;

            // With parallel execution on, the test claims the exclusive and inclusive resources
            // its discovery data declares.
            if (ServiceLocator.Get<ISnapshot>().Config.AllowParallelTestExecution)
            {
                ResourcesUsed = new ResourceUsageStamp(test.DiscoveryData.ExclusivelyUsesResources, test.DiscoveryData.InclusivelyUsesResources);
            }
            else // Serial execution priority is always set to 'general'
            {
                ResourcesUsed = new ResourceUsageStamp(new[] { ResourceUsageItem.GeneralResource }, new string[0]);
            }
        }
        
        public int TaskGroupingHash { get; private set; }
        public int FixtureHash { get; private set; }

        public void CalculateHashes()
        {
            // Tests that match in debugger use, framework, resources, capabilities and isolation
            // tag get equal grouping hashes.
            TaskGroupingHash = FNVHasher.CreateHash(UsesDebugger, Test.DiscoveryData.TestFrameworkName, ResourcesUsed, RequiredCapabilities, Test.DiscoveryData.IsolationTag);
            FixtureHash = Test.TestName.FixtureNameWithParameters.GetHashCode();
        }

        public TimeSpan AtomicallyAlignedExecutionTime { get; set; }
        public TimeSpan LastFixtureExecutionTime { get; set; }
        public TimeSpan LastExecutionTime { get; set; }
        public bool IsPrioritised { get; set; }
        public bool UsesDebugger { get; private set; }

        /// <summary>
        /// Starts at zero, and each valuer adds its bonus to it.
        /// </summary>
        public int Value { get; set; }

        public UITest Test { get; private set; }
        
        public ResourceUsageStamp ResourcesUsed { get; set; }
        public CapabilitySet RequiredCapabilities { get; set; }
    }
}

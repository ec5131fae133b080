using System;
using nCrunch.Common;
using nCrunch.Client.Model;

namespace nCrunch.Client.UI.TestTree.TreeRows
{
    /// <summary>
    /// This row represents execution of a specific test.
    /// </summary>
    public class TestRow : TestAssociatedRow
    {
        /// <summary>
        /// Not serialized, so a restored row reads false.
        /// </summary>
        [NonSerialized]
        private bool _forceLongDisplayName;

        public TestRow(ModelTest test, TestTreeRow parentRow, string id, bool forceLongDisplayName) : base(test, parentRow, id)
        {
            _forceLongDisplayName = forceLongDisplayName;
            
            Refresh();
        }

        public sealed override void Refresh()
        {
            base.Refresh();

            // Both names get the same text, either long or short.
            Name = ShortenedName = _forceLongDisplayName ? _test.LongDisplayName : _test.ShortDisplayName;
            _totalExecutionTime = _test.ExecutionOutput != null ? _test.ExecutionOutput.ExecutionTime : null;
            // Each list is joined with ", ". An empty list gives an empty string, not null.
            ExclusivelyUsedResources = string.Join(", ", _test.DiscoveryData.ExclusivelyUsesResources);
            InclusivelyUsedResources = string.Join(", ", _test.DiscoveryData.InclusivelyUsesResources);
            // The cast assumes RequiredCapabilities holds a StringArraySettingType.
            RequiredCapabilities = string.Join(", ", _test.DiscoveryData.RequiredCapabilities.Values);
            DuplicatedDimension = _test.TestName.DuplicatedDimension;
            FullTestName = _test.TestName.FullTestName;
            TestFramework = _test.DiscoveryData.TestFrameworkName;
            IsImpacted = _test.IsImpactedByForecast;
            IsPrioritised = _test.IsPrioritised.Value;
            IsIgnored = _test.IsIgnored;
            IsExplicit = _test.DiscoveryData.IsExplicit;
            IsAtomic = _test.DiscoveryData.FixtureIsAtomic;
            Categories = string.Join(", ", _test.DiscoveryData.Categories);
            
            // Ignored rows use image 1. Other rows use the status enum value, which parents read
            // back as a status.
            if (IsIgnored)
                PrimaryImageIndex = 1;
            else
                PrimaryImageIndex = (int)Test.Status;
        }

        /// <summary>
        /// A test is a single test so we return one for the number of tests.
        /// </summary>
        public override int GetTotalTests()
        {
            return 1;
        }

        /// <summary>
        /// Used to retrieve contextual commands for the selected entity. This could be either  
        /// a test, the solution, or a project item.
        /// </summary>
        public override object GetContextualObject()
        {
            return Test;
        }

        /// <summary>
        /// Leaves are given their values in Refresh and have no children to aggregate.
        /// </summary>
        public override void ApplyStructureDependentValues()
        {
            
        }
    }
}

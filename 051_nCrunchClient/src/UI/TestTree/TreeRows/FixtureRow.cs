/*
 * Builds the tree row for a test fixture from its ModelTest, then fills in the flags that depend
 * on its child test rows. Refresh copies names, timings and labels from the test and is called by
 * the constructor; ApplyStructureDependentValues runs later, once child rows exist, and combines
 * their prioritised, ignored, impacted and atomic flags. The fixture's total time is its own
 * execution time plus the time of the tests the model data store lists for it. Name suffixes are
 * added in a fixed order: target framework, then distributed capability, then duplicated
 * dimension.
 */
using System;
using System.Linq;
using nCrunch.Common;
using nCrunch.Client.Model;
using nCrunch.Core;

namespace nCrunch.Client.UI.TestTree.TreeRows
{
    /// <summary>
    /// This row represents execution of a test fixture - a test consisting of one or
    /// more tests. This row groups the execution for all tests in a test fixture.
    /// </summary>
    public class FixtureRow : TestAssociatedRow
    {
        /// <summary>
        /// Set only by the constructor and read by Refresh; it is not carried when the row is
        /// serialized.
        /// </summary>
        [NonSerialized]
        private bool _forceShortDisplayName;

        public FixtureRow(ModelTest test, TestTreeRow parentRow, string id, bool forceShortDisplayName) : base(test, parentRow, id)
        {
            _forceShortDisplayName = forceShortDisplayName;

            // Refresh is sealed here, so this constructor call cannot reach an override in a
            // further subclass. It runs after the base constructor has stored _test.
            Refresh();
        }

        public sealed override void Refresh()
        {
            base.Refresh();

            // Name is the full fixture name unless short names are forced. ShortenedName is always
            // the short form with parameters.
            Name = _forceShortDisplayName ? _test.TestName.ShortFixtureTypeNameWithParameters : _test.Fixture;
            ShortenedName = _test.TestName.ShortFixtureTypeNameWithParameters;
            // Left null until the fixture has execution output, because getTotalExecutionTime
            // reads that output.
            _totalExecutionTime = _test.ExecutionOutput != null ? getTotalExecutionTime(_test) : null;
            FullTestName = _test.TestName.FixtureNameWithParameters;

            if (_test.ModelComponent.VisibleTargetFramework != null)
            {
                // Both names get the framework suffix. For example, framework "net8.0" turns
                // "FooTests" into "FooTests <net8.0>".
                var suffix = " <" + _test.ModelComponent.VisibleTargetFramework + ">";
                Name += suffix;
                ShortenedName += suffix;
            }


            // Capability and dimension tags are added to Name only, so ShortenedName keeps at most
            // the framework suffix.
            if (_test.TestName.DistributedCapability != null)
                Name += " [" + _test.TestName.DistributedCapability + "]";

            if (_test.TestName.DuplicatedDimension != null)
                Name += " [" + _test.TestName.DuplicatedDimension + "]";
        }

        private static TimeSpan getTotalExecutionTime(ModelTest fixture)
        {
            var time = fixture.ExecutionOutput.ExecutionTime;

            foreach (var extraTest in ServiceLocator.Get<IModelDataStore>().GetAllTestsForFixture(fixture.TestName))
            {
                // HasRun is tested first, so ExecutionOutput is read only for tests that have run.
                // Out-of-date and ignored tests add nothing to the total.
                if (extraTest.HasRun && !extraTest.IsOutOfDate.Value && !extraTest.IsIgnored)
                    time += extraTest.ExecutionOutput.ExecutionTime;
            }

            return time;
        }

        public override void ApplyStructureDependentValues()
        {
            base.ApplyStructureDependentValues();

            // Every flag here comes from TestNodes, so this must run after child rows are
            // attached. Because && binds tighter than ||, the fixture counts as ignored when it is
            // ignored itself or when it has at least one child and all children are ignored.
            // Without Any(), a fixture with no children would count as ignored, because All is
            // true on an empty sequence.
            IsPrioritised = Test.IsPrioritised || TestNodes.Any(t => t.IsPrioritised);
            IsIgnored = Test.IsIgnored || TestNodes.Any() && TestNodes.All(x => x.IsIgnored);
            IsImpacted = TestNodes.Any(t => t.IsImpacted);
            IsAtomic = TestNodes.Any(t => t.IsAtomic);

            // The image index is the numeric status value, except that ignored rows use index 1.
            if (IsIgnored)
                PrimaryImageIndex = 1;
            else
                PrimaryImageIndex = (int) Test.Status;
        }

        private System.Collections.Generic.IEnumerable<TestRow> TestNodes
        {
            get
            {
                // Cast throws InvalidCastException during enumeration if any child row is not a
                // TestRow.
                return ChildRows.Cast<TestRow>();
            }
        }
    }
}

/*
 * Represents a test fixture in the test tree, combining the fixture's own UITest with its child
 * TestRow rows to set the prioritised, ignored and impacted flags and the image.
 * ApplyStructureDependentValues has to run once the child rows are in place, because every flag
 * except the image reads ChildRows. Double-clicking opens the fixture's entry location in the
 * editor when one is known.
 */
namespace nCrunch.VSAddIn.UI.TestTree.TreeRows
{
    using System;
    using System.Linq;
    using NCrunch.VSAddIn.UI.TestTree.TreeNodes;
    using nCrunch.Client.Model;
    using nCrunch.Common;

    public class FixtureRow : TestTreeRow, ITestAssociatedNode
    {
        private readonly UITest uiTest;

        public override object GetContextualObject() => uiTest.TestName;

        public override VisualTraceOutput GetTraceOutput() => new VisualTestTraceOutput(uiTest);

        public override TestName TestName => uiTest.TestName;

        public UITestStatus TestStatus => TestStatusMapper.GetStatus(uiTest);

        public override void ApplyStructureDependentValues()
        {
            IsPrioritised = uiTest.IsPrioritised.Value || GetTestsInFixture().Any(d => d.IsPrioritised);
            // The Any() guard is needed because All() is true for an empty sequence. Without it, a
            // fixture with no child tests would show as ignored even when the fixture itself is
            // not.
            IsIgnored = uiTest.IsIgnored || (GetTestsInFixture().Any() && GetTestsInFixture().All(d => d.IsIgnored));
            IsImpacted = GetTestsInFixture().Any(d => d.IsImpacted);

            // An ignored fixture always uses image index 1, whatever its run status. Otherwise the
            // image index is the mapped UITestStatus cast to int.
            PrimaryImageIndex = IsIgnored
                ? 1
                : (int) TestStatusMapper.GetStatus(uiTest);
        }

        protected override string getStatusString() => mapStatusString(TestStatusMapper.GetStatus(uiTest));

        private static TimeSpan GetTotalExecutionTime(UITest d)
        {
            var result = d.ExecutionOutput.ExecutionTime;

            UITest pointerTest = null;
            foreach (var test in ServiceLocator.Get<IUIDataStore>().GetAllTestsForFixture(d.TestName))
            {
                pointerTest = test;
                if (!pointerTest.HasRun)
                    continue;

                if (!pointerTest.IsOutOfDate.Value && !pointerTest.IsIgnored)
                    result += pointerTest.ExecutionOutput.ExecutionTime;
            }

            return result;
        }

        private System.Collections.Generic.IEnumerable<TestRow> GetTestsInFixture()
        {
            // Every child is cast to TestRow, so a child of any other row type throws
            // InvalidCastException when the sequence is enumerated.
            return ChildRows.Cast<TestRow>();
        }

        public override void DoubleClick()
        {
            base.DoubleClick();

            // A fixture without an entry location skips the jump and only runs the base
            // double-click behaviour.
            if (uiTest.EntryLocation != null)
                ServiceLocator.Get<IEditorWindowManager>().JumpToDocumentLine(uiTest.EntryLocation.UICodeMember.FilePath, uiTest.EntryLocation.LineNumber);
        }
    }
}

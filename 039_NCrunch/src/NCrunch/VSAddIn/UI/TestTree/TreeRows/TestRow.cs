/*
 * Represents a single test in the test tree. It shows the Ignored image when the row is ignored
 * and otherwise the status mapped from its UITest. Double-clicking jumps to the test's entry
 * location.
 */
namespace nCrunch.VSAddIn.UI.TestTree.TreeRows
{
    using NCrunch.VSAddIn.UI.TestTree.TreeNodes;
    using nCrunch.Client.Model;
    using nCrunch.Common;
    using nCrunch.Compiler;
    using nCrunch.TestExecution;

    public class TestRow : TestTreeRow, ITestAssociatedNode
    {
        private readonly UITest uiTest;

        public override object GetContextualObject() => uiTest.TestName;

        public override TestName TestName => uiTest.TestName;

        public override VisualTraceOutput GetTraceOutput() => new VisualTestTraceOutput(uiTest);

        public override void ApplyStructureDependentValues()
        {
            // IsIgnored takes precedence over any run status. Returning early stops the mapped
            // status from overwriting the Ignored image.
            if (IsIgnored)
            {
                PrimaryImageIndex = (int) UITestStatus.Ignored;
                return;
            }

            PrimaryImageIndex = (int) TestStatus;
        }

        protected override string getStatusString() => mapStatusString(TestStatusMapper.GetStatus(uiTest));

        public UITestStatus TestStatus => TestStatusMapper.GetStatus(uiTest);

        public override void DoubleClick()
        {
            base.DoubleClick();
            ServiceLocator.Get<IEditorWindowManager>().JumpToDocumentLine(uiTest.EntryLocation.UICodeMember.FilePath, uiTest.EntryLocation.LineNumber);
        }
    }
}

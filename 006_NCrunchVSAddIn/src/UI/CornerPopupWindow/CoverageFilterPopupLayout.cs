using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI.CornerPopupWindow
{
    /// <summary>
    /// Corner popup shown while code coverage is shown for selected tests only, with a link that
    /// restores the coverage of all tests.
    /// </summary>
    public class CoverageFilterPopupLayout : CornerPopupLayout
    {
        private readonly int _numberOfTestsSelected;

        public CoverageFilterPopupLayout(int numberOfTestsSelected)
        {
            _numberOfTestsSelected = numberOfTestsSelected;
        }

        protected override void SetDimensions()
        {
            PopupWindow.SetDimensions(170, 85);
        }

        protected override void ApplyLayoutToWindow()
        {
            PopupWindow.Content = _numberOfTestsSelected == 1
                ? "Showing coverage for 1 selected test."
                : "Showing coverage for " + _numberOfTestsSelected + " selected tests.";
            AddLink(PopupWindow, "Show coverage for all tests", 47).LinkClicked += restoreLinkClicked;
        }

        public override bool MustBeClosedByUser => false;

        private void restoreLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Workflow.RestoreButtonClicked();
        }
    }
}

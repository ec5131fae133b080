/*
 * Corner popup layout that reports how many tests Selective Execution targets. It also adds a link
 * that publishes a ChurnModeDeactivatedEvent to turn Selective Execution off.
 */
using System.Windows.Forms;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Common.EventPiping;

namespace nCrunch.VSAddIn.UI.CornerPopupWindow
{
    public class ChurnModePopupLayout : CornerPopupLayout
    {
        private readonly int _numberOfTestsTargeted;

        public ChurnModePopupLayout(int numberOfTestsTargeted)
        {
            _numberOfTestsTargeted = numberOfTestsTargeted;
        }

        protected override void SetDimensions()
        {
            PopupWindow.SetDimensions(170, 85);
        }

        protected override void ApplyLayoutToWindow()
        {            
            PopupWindow.SetDimensions(170, 85);

            // Zero, one and many tests get separate wording so the count reads naturally.
            if (_numberOfTestsTargeted == 0)
                PopupWindow.Content = "Selective Execution is enabled, but no tests are targeted.";
            else if (_numberOfTestsTargeted == 1)
                PopupWindow.Content = "Selective Execution is enabled, and 1 test is targeted.";
            else
                PopupWindow.Content = "Selective Execution is enabled, and " + _numberOfTestsTargeted + " tests are targeted.";

            var disable = AddLink(PopupWindow, "Disable Selective Execution", 47);

            disable.LinkClicked += disableChurnMode;
        }

        private void disableChurnMode(object sender, LinkLabelLinkClickedEventArgs e)
        {
            EventRouter.Publish(new ChurnModeDeactivatedEvent(true));
        }

        /// <summary>
        /// False lets the popup close without the user having to dismiss it.
        /// </summary>
        public override bool MustBeClosedByUser
        {
            get { return false; }
        }
    }
}

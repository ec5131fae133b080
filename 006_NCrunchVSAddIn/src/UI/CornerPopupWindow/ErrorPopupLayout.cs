using nCrunch.Common;

namespace nCrunch.VSAddIn.UI.CornerPopupWindow
{
    /// <summary>
    /// Corner popup reporting an error (a licence problem) until the user closes it.
    /// </summary>
    public class ErrorPopupLayout : DefaultPopupLayout
    {
        public ErrorPopupLayout(ErrorEvent errorEvent) : base(errorEvent.Error.Message)
        {
        }

        protected override void SetDimensions()
        {
            PopupWindow.SetDimensions(170, 105);
        }

        public override bool MustBeClosedByUser => true;
    }
}

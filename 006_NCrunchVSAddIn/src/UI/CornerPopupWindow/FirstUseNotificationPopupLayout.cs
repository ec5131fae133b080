namespace nCrunch.VSAddIn.UI.CornerPopupWindow
{
    /// <summary>
    /// Corner popup shown once per user, pointing at the status icon where NCrunch reports its
    /// state.
    /// </summary>
    public class FirstUseNotificationPopupLayout : DefaultPopupLayout
    {
        public FirstUseNotificationPopupLayout() : base("NCrunch is running. This icon shows its status; click it for more detail.")
        {
        }

        public override bool MustBeClosedByUser => true;
    }
}

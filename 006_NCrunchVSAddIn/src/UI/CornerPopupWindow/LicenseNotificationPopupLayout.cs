namespace nCrunch.VSAddIn.UI.CornerPopupWindow
{
    /// <summary>
    /// Corner popup with a licence notice (evaluation days left, licence problems); it stays until
    /// the user closes it.
    /// </summary>
    public class LicenseNotificationPopupLayout : DefaultPopupLayout
    {
        public LicenseNotificationPopupLayout(string message) : base(message)
        {
        }

        public override bool MustBeClosedByUser => true;
    }
}

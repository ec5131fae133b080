using System.Windows.Forms;

namespace nCrunch.RiderIntegration.CornerPopupWindow
{
    internal static class LinkLabelExtensions
    {
        /// <summary>
        /// Clicks the link as a user would (LinkLabel implements IButtonControl.PerformClick
        /// explicitly).
        /// </summary>
        public static void PerformClick(this LinkLabel linkLabel)
        {
            ((IButtonControl) linkLabel).PerformClick();
        }
    }
}

namespace nCrunch.RiderIntegration.Scaling
{
    partial class UIScalingWin32
    {
        /// <summary>
        /// Rider does not translate the sizes of the windows it hosts, so the action just runs.
        /// </summary>
        public void SuppressHostSizeTranslation(System.Windows.Forms.Control control, Action action)
        {
            action();
        }
    }
}

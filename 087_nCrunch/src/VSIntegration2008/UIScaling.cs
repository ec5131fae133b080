/*
 * Turns the main window's horizontal DPI into a scale factor relative to 96 DPI, computed on first
 * use and cached, and every public method returns that one factor whatever its argument.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Common;
using nCrunch.VSAddIn;

namespace nCrunch.VSIntegration2008
{
    public class UIScaling : IUIScaling
    {
        /// <summary>
        /// Holds the factor rather than raw DPI, and zero means not yet computed.
        /// </summary>
        private float dpiX;
        private float GetCachedScalingFactor()
        {
            if (dpiX == 0)
            {
                // For example, 144 DPI gives 144 / 96 = 1.5.
                dpiX = Graphics.FromHwnd(ServiceLocator.Get<IAutomationIntegrator>().GetMainWindowHandle()).DpiX / 96f;
            }
            return dpiX;
        }
        public double GetScalingFactor(Control control)
        {
            return GetCachedScalingFactor();
        }

        public double GetScalingFactor(Form form)
        {
            return GetCachedScalingFactor();
        }

        public double GetScalingFactor(IntPtr hwnd)
        {
            return GetCachedScalingFactor();
        }

        public double GetSystemDpi()
        {
            return GetCachedScalingFactor();
        }
    }
}

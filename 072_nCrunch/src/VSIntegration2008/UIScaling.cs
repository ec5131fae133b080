/*
 * Computes one DPI scaling factor from the main window's horizontal DPI divided by 96 and caches
 * it in a field on first use. Every overload returns that same value, whatever control, form or
 * handle is passed, and so does GetSystemDpi.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using NCrunch.VSAddIn.UI;
using nCrunch.VSAddIn;
using nCrunch.Common;
using Control = System.Windows.Forms.Control;

namespace nCrunch.VSIntegration2008
{
    public class UIScaling : IUIScaling
    {
        private float _scalingFactor;

        public double GetScalingFactor(Control control)
        {
            return getGlobalScalingFactor();
        }

        public double GetScalingFactor(Form form)
        {
            return getGlobalScalingFactor();
        }

        public double GetScalingFactor(IntPtr hwnd)
        {
            return getGlobalScalingFactor();
        }

        public double GetSystemDpi()
        {
            return getGlobalScalingFactor();
        }

        private float getGlobalScalingFactor()
        {
            if(_scalingFactor == 0)
            {
                // Zero means "not computed yet". A 144 DPI main window gives 144 / 96 = 1.5, which
                // later calls reuse.
                _scalingFactor = Graphics.FromHwnd(ServiceLocator.Get<IAutomationIntegrator>().GetMainWindowHandle()).DpiX / 96;
            }

            return _scalingFactor;
        }
    }
}

/*
 * Reports display scaling with one value for the whole process: the main Visual Studio window's
 * horizontal DPI divided by 96, read on first use and cached. Every overload ignores its argument,
 * and SuppressHostSizeTranslation just runs the action.
 */
using System;
using System.Windows.Controls;
using System.Windows.Forms;
using nCrunch.Common;
using nCrunch.VSAddIn;
using Control = System.Windows.Forms.Control;

namespace nCrunch.VSIntegration2010
{
    public class UIScaling : IUIScaling
    {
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

        public double GetSystemScale()
        {
            return getGlobalScalingFactor();
        }

        public double GetSystemDPI()
        {
            // For example, a 144 DPI window gives a factor of 1.5, which this turns back into 144.
            return getGlobalScalingFactor() * DEFAULT_DPI;
        }

        public void SuppressHostSizeTranslation(Control control, Action action)
        {
            action();
        }

        private const int DEFAULT_DPI = 96;

        private float _scalingFactor;

        private float getGlobalScalingFactor()
        {
            // Zero marks the value as not yet read, so a reading of zero would be retried on each
            // call.
            if (_scalingFactor == 0)
            {
                var windowHandle = ServiceLocator.Get<IAutomationIntegratorShared>().GetMainWindowHandle();
                var mainWindowGraphics = System.Drawing.Graphics.FromHwnd(windowHandle);

                _scalingFactor = mainWindowGraphics.DpiX / DEFAULT_DPI;
            }

            return _scalingFactor;
        }
    }
}

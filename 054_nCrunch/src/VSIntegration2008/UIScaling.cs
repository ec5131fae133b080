/*
 * Supplies UI scaling as the main window's horizontal DPI divided by 96, so 144 DPI gives 1.5;
 * every overload ignores its argument and returns that same ratio.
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
        private float systemDpi = 0;

        private float SystemDpi()
        {
            // Zero means not yet measured; the first call reads the main window's DPI and later
            // calls reuse the cached ratio.
            if (systemDpi == 0)
                systemDpi = Graphics.FromHwnd(ServiceLocator.Get<IAutomationIntegrator>().GetMainWindowHandle()).DpiX / 96;
            return systemDpi;
        }

        public double GetScalingFactor(Control control)
        {
            return SystemDpi();
        }

        public double GetScalingFactor(Form form)
        {
            return SystemDpi();
        }

        public double GetScalingFactor(IntPtr hwnd)
        {
            return SystemDpi();
        }

        public double GetSystemDpi()
        {
            return SystemDpi();
        }
    }
}

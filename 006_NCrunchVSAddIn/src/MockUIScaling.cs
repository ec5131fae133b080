/*
 * IUIScaling implementation that reports no scaling. Every scaling factor and the system scale are
 * 1, DPI is 96, and SuppressHostSizeTranslation just runs the action.
 */
using System;
using System.Windows.Forms;

namespace nCrunch.VSAddIn
{
    public class MockUIScaling : IUIScaling
    {
        public void SuppressHostSizeTranslation(Control control, Action action)
        {
            action();
        }

        public double GetScalingFactor(IntPtr hwnd)
        {
            return 1;
        }

        public double GetSystemScale()
        {
            return 1;
        }

        public double GetSystemDPI()
        {
            return 96;
        }

        public double GetScalingFactor(Form form)
        {
            return 1;
        }

        public double GetScalingFactor(Control control)
        {
            return 1;
        }
    }
}

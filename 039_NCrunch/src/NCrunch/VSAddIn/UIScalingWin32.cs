/*
 * Implements IUIScaling with Win32 calls, where every scale factor is a DPI value divided by 96.
 * The system DPI is read once, in the constructor, from the screen device context's horizontal
 * logical pixels per inch and cached. Per-window factors come from GetDpiForWindow, or from
 * Control.DeviceDpi read by reflection. SuppressHostSizeTranslation performs no translation and
 * just runs the action.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using nCrunch.Client;

namespace nCrunch.VSAddIn
{
    public class UIScalingWin32 : IUIScaling
    {
        /// <summary>
        /// Index values for GetDeviceCaps: logical pixels per inch, horizontally and vertically.
        /// </summary>
        private enum DeviceCaps
        {
            LOGPIXELSX = 88,
            LOGPIXELSY = 90
        }
               
        [DllImport("user32.dll")]
        static extern IntPtr GetDC(IntPtr hwnd);
        [DllImport("gdi32.dll")]
        static extern int GetDeviceCaps(IntPtr hdc, DeviceCaps index);
        [DllImport("user32.dll")]
        static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);

        [DllImport("user32.dll")]
        static extern uint GetDpiForWindow(IntPtr hwnd);

        /// <summary>
        /// Cached at construction, so it does not follow DPI changes made later.
        /// </summary>
        private readonly double _systemDpi;

        public UIScalingWin32()
        {
            _systemDpi = GetSystemDpi(true);
        }

        public void SuppressHostSizeTranslation(Control control, Action action)
        {
            action();
        }

        public double GetScalingFactor(Control control)
        {
            // Reads the public DeviceDpi property by reflection and converts it; e.g. 144 DPI
            // gives 1.5.
            return getScalingFactorFromDpi(Convert.ToDouble(typeof(Control).GetProperty("DeviceDpi", BindingFlags.Public | BindingFlags.Instance).GetValue(control, null)));
        }

        /// <summary>
        /// E.g. 120 DPI gives 1.25 and 96 gives 1.0.
        /// </summary>
        private static double getScalingFactorFromDpi(double currentDpi)
        {
            return currentDpi / 96;
        }
        
        public double GetScalingFactor(Form form)
        {
            return getScalingFactorFromDpi(GetDpiForWindow(form.Handle));
        }

        public double GetScalingFactor(IntPtr hwnd)
        {
            return getScalingFactorFromDpi(GetDpiForWindow(hwnd));
        }

        public double GetSystemScale()
        {
            return getScalingFactorFromDpi(_systemDpi);
        }

        public double GetSystemDPI()
        {
            return _systemDpi;
        }

        /// <summary>
        /// GetDC with a zero handle returns the screen device context; when that fails the result
        /// stays 96, and ReleaseDC in finally returns the context even if GetDeviceCaps throws.
        /// </summary>
        private static double GetSystemDpi(bool getDpiX)
        {
            var hdc = GetDC(IntPtr.Zero);
            double dpiResult = 96;
   
            if (hdc != IntPtr.Zero)
            {
                try
                {
                    var index = getDpiX ? DeviceCaps.LOGPIXELSX : DeviceCaps.LOGPIXELSY;
                    dpiResult = GetDeviceCaps(hdc, index);
                }
                finally
                {
                    ReleaseDC(IntPtr.Zero, hdc);
                }
            }
            return dpiResult;
        }
    }
}

/*
 * Turns Windows DPI values into scaling factors relative to the 96 DPI baseline, where the factor
 * is 1.0. The constructor reads the system DPI once from the screen device context and keeps it.
 * Per-window values come from GetDpiForWindow, and per-control values come from Control.DeviceDpi,
 * read by reflection. Every scaling method divides by 96 in one shared helper.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using nCrunch.VSAddIn;

namespace nCrunch.RiderIntegration.Scaling
{
    partial class UIScalingWin32 : IUIScaling
    {
        [DllImport("user32.dll", EntryPoint = "GetDC")]
        static extern IntPtr GetDC(IntPtr hwnd);

        [DllImport("gdi32.dll", EntryPoint = "GetDeviceCaps")]
        static extern int GetDeviceCaps(IntPtr hdc, DeviceCaps index);

        [DllImport("user32.dll", EntryPoint = "ReleaseDC")]
        static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);

        [DllImport("user32.dll", EntryPoint = "GetDpiForWindow")]
        static extern uint GetDpiForWindow(IntPtr hwnd);

        private readonly double _systemDpi;

        private enum DeviceCaps
        {
            LOGPIXELSX = 88, // Logical pixels/inch in X
            LOGPIXELSY = 90  // Logical pixels/inch in Y
        }

        public UIScalingWin32()
        {
            // Only the horizontal DPI is read, and it is stored once, so a later change to the
            // system DPI does not show up in this instance.
            _systemDpi = GetSystemDpi(getDpiX: true);
        }

        public double GetScalingFactor(Control control)
        {
            return getScalingFactorFromDpi(Convert.ToDouble(typeof(Control).GetProperty("DeviceDpi", BindingFlags.Public | BindingFlags.Instance).GetValue(control)));
        }

        private static double getScalingFactorFromDpi(double currentDpi)
        {
            // For example, 144 DPI gives 1.5 and 120 DPI gives 1.25.
            return currentDpi / 96d;
        }

        public double GetScalingFactor(Form form)
        {
            // Reading form.Handle creates the window handle if the form does not have one yet.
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

        private static double GetSystemDpi(bool getDpiX)
        {
            const double dpiX = 96d;

            // A zero window handle asks for the whole screen's device context. If that fails, the
            // result stays at 96.
            var screen = GetDC(IntPtr.Zero);
            var dpi = dpiX;
            if (screen != IntPtr.Zero)
            {
                try
                {
                    var dpiIndex = getDpiX ? DeviceCaps.LOGPIXELSX : DeviceCaps.LOGPIXELSY;
                    dpi = GetDeviceCaps(screen, dpiIndex);
                }
                finally
                {
                    // Releasing the context in finally returns it even if GetDeviceCaps throws.
                    ReleaseDC(IntPtr.Zero, screen);
                }
            }
            return dpi;
        }
    }
}

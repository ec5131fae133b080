/*
 * Reports DPI scaling factors relative to 96 DPI for Windows Forms controls, forms, window handles
 * and the system as a whole. Per-window values come from GetDpiForWindow or a control's DeviceDpi
 * property. The system DPI is read once at construction and cached.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;
using Control = System.Windows.Forms.Control;

namespace nCrunch.VSAddIn;

public partial class UIScalingWin32 : IUIScaling
{
    private readonly double _systemDpi;

    public UIScalingWin32()
    {
        // Fixed for the object's lifetime, so GetSystemScale and GetSystemDPI keep returning the
        // value found at construction.
        _systemDpi = GetSystemDpi(true);
    }

    [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr hwnd);
    [DllImport("gdi32.dll")] static extern int GetDeviceCaps(IntPtr hdc, DeviceCaps index);
    [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);

    [DllImport("user32.dll")] static extern uint GetDpiForWindow(IntPtr hwnd);

    /// <summary>
    /// GetDeviceCaps indices for logical pixels per inch, horizontally and vertically.
    /// </summary>
    private enum DeviceCaps
    {
        LOGPIXELSX = 88,
        LOGPIXELSY = 90
    }

    public void SuppressHostSizeTranslation(Control control, Action action)
    {
        action();
    }

    public double GetScalingFactor(Control control)
    {
        // DeviceDpi is read through reflection and converted to double.
        var deviceDpi = typeof(Control).GetProperty("DeviceDpi", BindingFlags.Public | BindingFlags.Instance);
        var currentDpi = Convert.ToDouble(deviceDpi.GetValue(control, null));

        return getScalingFactorFromDpi(currentDpi);
    }

    private static double getScalingFactorFromDpi(double currentDpi)
    {
        // 96 DPI is scale 1; for example 120 gives 1.25 and 144 gives 1.5.
        return currentDpi / 96.0;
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
}

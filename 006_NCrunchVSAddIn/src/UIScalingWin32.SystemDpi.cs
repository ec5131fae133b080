using System;

namespace nCrunch.VSAddIn;

public partial class UIScalingWin32
{
    /// <summary>
    /// The screen's DPI along X or Y, from the screen device context; 96 (scale 1) when no
    /// device context is available.
    /// </summary>
    private static double GetSystemDpi(bool getDpiX)
    {
        var hdc = GetDC(IntPtr.Zero);
        double dpi = 96;

        if (hdc != IntPtr.Zero)
        {
            try
            {
                dpi = GetDeviceCaps(hdc, getDpiX ? DeviceCaps.LOGPIXELSX : DeviceCaps.LOGPIXELSY);
            }
            finally
            {
                ReleaseDC(IntPtr.Zero, hdc);
            }
        }

        return dpi;
    }
}

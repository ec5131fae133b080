/*
 * Declares ways to get a display scaling factor for a control, form or window handle, plus the
 * system DPI.
 */
namespace nCrunch.VSAddIn
{
    public interface IUIScaling
    {
        double GetScalingFactor(System.Windows.Forms.Control control);
        double GetScalingFactor(System.Windows.Forms.Form form);
        double GetScalingFactor(System.IntPtr hwnd);
        double GetSystemDpi();
    }
}

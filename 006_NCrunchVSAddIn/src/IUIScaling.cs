/*
 * Declares scaling queries for a control, form, window handle or the system, and running an action
 * without host size translation.
 */
using System;
using System.Windows.Forms;

namespace nCrunch.VSAddIn
{
  public interface IUIScaling
  {
    double GetScalingFactor( Control control );
    double GetScalingFactor( Form form );
    double GetScalingFactor( IntPtr hwnd );
    double GetSystemScale();
    double GetSystemDPI();
    void SuppressHostSizeTranslation( Control control, Action action );
  }
}

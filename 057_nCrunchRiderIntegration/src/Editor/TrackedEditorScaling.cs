/*
 * Answers every per-control, per-window and system scale query with one fixed factor, and runs
 * size-translation actions directly.
 */
using nCrunch.VSAddIn;
using System;
using System.Windows.Forms;

namespace nCrunch.RiderIntegration.Editor
{
    public class TrackedEditorScaling : IUIScaling
    {
        public double ScalingFactor { get; set; }

        public TrackedEditorScaling(double scalingFactor)
        {
            ScalingFactor = scalingFactor;
        }

        public double GetScalingFactor(Control control)
        {
            return ScalingFactor;
        }

        public double GetScalingFactor(Form form)
        {
            return ScalingFactor;
        }

        public double GetScalingFactor(nint hwnd)
        {
            return ScalingFactor;
        }

        public double GetSystemScale()
        {
            return ScalingFactor;
        }

        public double GetSystemDPI()
        {
            // Scales from the 96 DPI baseline, so a factor of 1.5 reports 144 DPI.
            return ScalingFactor * 96;
        }

        public void SuppressHostSizeTranslation(Control control, Action action)
        {
            action();
        }
    }
}

/*
 * Forwards the size, display and DPI messages it receives to every tool window, and reports
 * scaling to an injected callback: the system scale and DPI on request, or a factor derived from a
 * new per-display DPI.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace nCrunch.RiderIntegration.Scaling
{
    public class ScalingTrackerForm : RiderToolWindowHostForm
    {
        private const int WM_SIZE = 0x0005;
        private const int WM_DISPLAYCHANGE = 0x007E;
        private const int WM_DPICHANGED = 0x02E0;
        private const int WM_DWMNCRENDERINGCHANGED = 0x031F;

        private readonly UIScalingWin32 _scaling;

        public Action<double, double> ApplyScalingFactor { get; }

        public ScalingTrackerForm( Action<double, double> applyScalingFactor ) : base( "ScalingTrackerForm" )
        {
            ApplyScalingFactor = applyScalingFactor;

            _scaling = new UIScalingWin32();
            Location = new Point( 100, 100 );
            DesktopLocation = new Point( 100, 100 );
        }

        public void GetScalingFactor()
        {
            // Reports system-wide values, unlike the per-display values sent when the DPI changes.
            ApplyScalingFactor.Invoke( _scaling.GetSystemScale(), _scaling.GetSystemDPI() );
        }

        protected override void WndProc( ref Message m )
        {
            if( m.Msg == WM_DPICHANGED || m.Msg == WM_SIZE || m.Msg == WM_DISPLAYCHANGE ||
                m.Msg == WM_DWMNCRENDERINGCHANGED )
            {
                // send scaling DPI related messages to all subsidiary windows
                RiderToolwindowLauncher.SendMessageToAllToolWindows( m );
            }

            if( m.Msg == WM_DPICHANGED )
            {
                // The low 16 bits of WParam hold the new DPI, so 144 gives 144 / 96 = 1.5.
                int dpi = (int)( m.WParam.ToInt64() & 0xFFFF );
                // This one is per display.
                float realScalingFactor = (float) dpi / 96;
                ApplyScalingFactor.Invoke( realScalingFactor, dpi );
            }

            // Runs for every message, after forwarding and the callback, so default handling still
            // applies.
            base.WndProc( ref m );
        }
    }
}

/*
 * Builds a one-line diagnostic string describing the DPI awareness of the calling thread, the
 * current process and, when it exists, a control's window. For each it reports both the named
 * context flavor and the coarse awareness level. For the window it adds its DPI and whether its
 * context matches the thread's. All values come straight from user32 calls declared at the bottom
 * of the class.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI
{
    internal static class DpiProbe
    {
        internal static string Describe(Control control)
        {
            // Raw mode flags, as returned by the Dpi* functions.
            var threadContext = GetThreadDpiAwarenessContext();
            // The coarse level cannot tell PerMonitor from PerMonitorV2, which is why the flavor
            // is described separately below.
            var threadMode    = GetAwarenessFromDpiAwarenessContext(threadContext);

            // Passing IntPtr.Zero asks for the context of the current process.
            var processContext = GetDpiAwarenessContextForProcess(IntPtr.Zero);
            var processMode    = GetAwarenessFromDpiAwarenessContext(processContext);

            var threadFlavor  = DescribeContextFlavor(threadContext);
            var processFlavor = DescribeContextFlavor(processContext);

            // Flags for the controls's window. It's the window's DPI Awareness Context, not the
            // thread's,that determines what Windows reports for control.Handle, control.Width,
            // control.Height, control.DeviceDpi, and Screen.DeviceDpi
            if (!control.IsHandleCreated)
            {
                // Reading control.Handle here would create the window, so the probe reports its
                // absence instead.
                return $"Thread={threadFlavor}/{threadMode}, " +
                       $"Process={processFlavor}/{processMode}, " +
                       $"Window=(no hwnd yet)";
            }

            var windowContext = GetWindowDpiAwarenessContext(control.Handle);
            var windowMode    = GetAwarenessFromDpiAwarenessContext(windowContext);
            var windowFlavor  = DescribeContextFlavor(windowContext);
            // For example, on a 150% monitor a per-monitor-aware window typically reports 144.
            var windowDpi     = GetDpiForWindow(control.Handle);

            // A mismatch means the window was created under a different thread context than the
            // one now active.
            var threadEqualsWindow = AreDpiAwarenessContextsEqual(threadContext, windowContext);

            return $"Thread={threadFlavor}/{threadMode}, " +
                   $"Process={processFlavor}/{processMode}, " +
                   $"Window={windowFlavor}/{windowMode}, " +
                   $"WindowDpi={windowDpi}, " +
                   $"Thread==WindowContext={threadEqualsWindow}";
        }

        /// <summary>
        /// Compares the context against each known pseudo-handle in turn and returns the first
        /// match's name. Contexts are compared with AreDpiAwarenessContextsEqual rather than ==,
        /// because a returned handle need not be numerically equal to the pseudo-handle it
        /// represents.
        /// </summary>
        private static string DescribeContextFlavor(IntPtr dpiContext)
        {
            if (AreDpiAwarenessContextsEqual(dpiContext, DpiAwarenessContextPerMonitorAwareV2))
                return "PerMonitorV2";
            if (AreDpiAwarenessContextsEqual(dpiContext, DpiAwarenessContextPerMonitorAware))
                return "PerMonitor";
            if (AreDpiAwarenessContextsEqual(dpiContext, DpiAwarenessContextSystemAware))
                return "System";
            if (AreDpiAwarenessContextsEqual(dpiContext, DpiAwarenessContextUnawareGdiScaled))
                return "UnawareGdiScaled";
            if (AreDpiAwarenessContextsEqual(dpiContext, DpiAwarenessContextUnaware))
                return "Unaware";
            // Covers any context equal to none of the five pseudo-handles.
            return "CustomOrUnknown";
        }

        #region P/Invoke

        /// <summary>
        /// Coarse awareness levels returned by GetAwarenessFromDpiAwarenessContext; Invalid marks a
        /// context that was not recognized.
        /// </summary>
        internal enum DpiAwareness
        {
            Invalid          = -1,
            Unaware          = 0,
            SystemAware      = 1,
            PerMonitorAware  = 2
        }

        /// <summary>
        /// These are the Win32 DPI_AWARENESS_CONTEXT pseudo-handle values, from UNAWARE at -1
        /// through UNAWARE_GDISCALED at -5. They are used only as comparison targets in
        /// DescribeContextFlavor.
        /// </summary>
        private static readonly IntPtr DpiAwarenessContextUnaware = new IntPtr(-1);
        private static readonly IntPtr DpiAwarenessContextSystemAware = new IntPtr(-2);
        private static readonly IntPtr DpiAwarenessContextPerMonitorAware = new IntPtr(-3);
        private static readonly IntPtr DpiAwarenessContextPerMonitorAwareV2 = new IntPtr(-4);
        private static readonly IntPtr DpiAwarenessContextUnawareGdiScaled = new IntPtr(-5);

        [DllImport("user32.dll")]
        private static extern IntPtr GetThreadDpiAwarenessContext();

        [DllImport("user32.dll")]
        private static extern DpiAwareness GetAwarenessFromDpiAwarenessContext(IntPtr value);

        [DllImport("user32.dll")]
        private static extern bool AreDpiAwarenessContextsEqual(IntPtr dpiContextA, IntPtr dpiContextB);

        [DllImport("user32.dll")]
        private static extern IntPtr GetWindowDpiAwarenessContext(IntPtr hwnd);

        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr hwnd);

        [DllImport("user32.dll")]
        private static extern IntPtr GetDpiAwarenessContextForProcess(IntPtr processHandle);

        #endregion
    }
}

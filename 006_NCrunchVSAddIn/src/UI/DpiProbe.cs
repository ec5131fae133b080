/*
 * Builds a one-line diagnostic string comparing the DPI awareness of the calling thread, the
 * current process and, once it exists, a control's window, through user32 calls. Describe reads
 * each context handle, turns it into a coarse awareness level through
 * GetAwarenessFromDpiAwarenessContext and into a named flavour through DescribeContextFlavor, then
 * adds the window's DPI and whether the thread and window contexts match. Nothing is cached, so
 * every call reflects the thread it runs on at that moment.
 */
#nullable enable

namespace nCrunch.VSAddIn.UI
{
    using System;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;

    /// <summary>
    /// Diagnostic probe describing the per-thread, per-process and per-window DPI awareness contexts
    /// of this Windows process, along with the DPI of a control's window.
    /// </summary>
    internal static class DpiProbe
    {
        /// <summary>
        /// Mirrors the awareness levels user32 returns; Invalid comes back for a context that is
        /// not valid, and this level cannot tell per-monitor V1 from V2, which is why the flavour
        /// string is reported alongside it.
        /// </summary>
        internal enum DpiAwareness
        {
            Invalid = -1,
            Unaware = 0,
            SystemAware = 1,
            PerMonitorAware = 2
        }

        [DllImport("user32.dll")]
        static extern IntPtr GetThreadDpiAwarenessContext();

        [DllImport("user32.dll")]
        static extern DpiAwareness GetAwarenessFromDpiAwarenessContext(IntPtr value);

        [DllImport("user32.dll")]
        static extern bool AreDpiAwarenessContextsEqual(IntPtr dpiContextA, IntPtr dpiContextB);

        [DllImport("user32.dll")]
        static extern IntPtr GetWindowDpiAwarenessContext(IntPtr hwnd);

        [DllImport("user32.dll")]
        static extern uint GetDpiForWindow(IntPtr hwnd);

        [DllImport("user32.dll")]
        static extern IntPtr GetDpiAwarenessContextForProcess(IntPtr processHandle);

        /// <summary>
        /// Predefined pseudo-handle context values; retrieved contexts are matched against them
        /// only through AreDpiAwarenessContextsEqual, not by comparing the handles.
        /// </summary>
        static readonly IntPtr DpiAwarenessContextUnaware = new(-1);
        static readonly IntPtr DpiAwarenessContextSystemAware = new(-2);
        static readonly IntPtr DpiAwarenessContextPerMonitorAware = new(-3);
        static readonly IntPtr DpiAwarenessContextPerMonitorAwareV2 = new(-4);
        static readonly IntPtr DpiAwarenessContextUnawareGdiScaled = new(-5);

        internal static string Describe(Control control)
        {
            var threadContext = GetThreadDpiAwarenessContext();
            var threadAwareness = GetAwarenessFromDpiAwarenessContext(threadContext);

            // A zero handle asks for the context of the current process.
            var processContext = GetDpiAwarenessContextForProcess(IntPtr.Zero);
            var processAwareness = GetAwarenessFromDpiAwarenessContext(processContext);

            string threadFlavor = DescribeContextFlavor(threadContext);
            string processFlavor = DescribeContextFlavor(processContext);

            // Reading Handle on a control that has none would create its window, so the window
            // part is left out until the handle already exists.
            if (!control.IsHandleCreated)
            {
                return
                    $"Thread={threadFlavor}/{threadAwareness}, " +
                    $"Process={processFlavor}/{processAwareness}, " +
                    $"Window=(no hwnd yet)";
            }

            var windowContext = GetWindowDpiAwarenessContext(control.Handle);
            var windowAwareness = GetAwarenessFromDpiAwarenessContext(windowContext);
            string windowFlavor = DescribeContextFlavor(windowContext);
            uint windowDpi = GetDpiForWindow(control.Handle);

            // False means the window was created under a different context than the one this
            // thread is using now.
            bool threadEqualsWindow = AreDpiAwarenessContextsEqual(threadContext, windowContext);

            return
                $"Thread={threadFlavor}/{threadAwareness}, " +
                $"Process={processFlavor}/{processAwareness}, " +
                $"Window={windowFlavor}/{windowAwareness}, " +
                $"WindowDpi={windowDpi}, " +
                $"Thread==WindowContext={threadEqualsWindow}";
        }

        /// <summary>
        /// Returns the name of the first predefined context that compares equal, or CustomOrUnknown
        /// when none does, for example for an invalid or zero context.
        /// </summary>
        static string DescribeContextFlavor(IntPtr dpiContext)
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

            return "CustomOrUnknown";
        }
    }
}

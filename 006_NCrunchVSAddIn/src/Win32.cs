using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace nCrunch.VSAddIn
{
    /// <summary>
    /// The window calls the add-in's popups need: showing and placing a window without taking
    /// focus from the editor, and reading window rectangles. Where user32 is not available (Mono
    /// off Windows) the WinForms equivalents are used.
    /// </summary>
    public static class Win32
    {
        private const int SW_SHOWNOACTIVATE = 4;
        private const uint SWP_NOACTIVATE = 0x0010;
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);

        private static bool HasUser32 => Environment.OSVersion.Platform == PlatformID.Win32NT;

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// A raw window handle as a dialog owner.
        /// </summary>
        public class NativeHandle : IWin32Window
        {
            public NativeHandle(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; }
        }

        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern bool ShowWindowNative(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        private static extern bool SetWindowPosNative(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint uFlags);

        [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
        private static extern bool GetWindowRectNative(IntPtr hWnd, ref RECT rect);

        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        private static extern IntPtr GetForegroundWindowNative();

        [DllImport("user32.dll", EntryPoint = "SetFocus")]
        private static extern IntPtr SetFocusNative(IntPtr hWnd);

        public static void ShowWindowWithoutActivation(IntPtr handle)
        {
            if (HasUser32)
                ShowWindowNative(handle, SW_SHOWNOACTIVATE);
            else
                Control.FromHandle(handle)?.Show();
        }

        /// <summary>
        /// Keeps the form topmost at its current bounds without activating it.
        /// </summary>
        public static void SetWindowPositionWithoutActivation(Form form)
        {
            if (HasUser32)
                SetWindowPosNative(form.Handle, HWND_TOPMOST, form.Left, form.Top, form.Width, form.Height, SWP_NOACTIVATE);
            else
                form.TopMost = true;
        }

        public static bool GetWindowRect(IntPtr handle, ref RECT rect)
        {
            if (HasUser32)
                return GetWindowRectNative(handle, ref rect);

            var bounds = Control.FromHandle(handle)?.Bounds ?? Screen.PrimaryScreen.WorkingArea;
            rect = new RECT { Left = bounds.Left, Top = bounds.Top, Right = bounds.Right, Bottom = bounds.Bottom };
            return true;
        }

        /// <summary>
        /// Gives the keyboard focus back to a window (the IDE after a notice is shown).
        /// </summary>
        public static void SetFocus(IntPtr handle)
        {
            if (HasUser32)
                SetFocusNative(handle);
            else
                Control.FromHandle(handle)?.Focus();
        }

        public static IntPtr GetForegroundWindow()
        {
            if (HasUser32)
                return GetForegroundWindowNative();

            return (Form.ActiveForm ?? Application.OpenForms.Cast<Form>().LastOrDefault(form => form.Visible))?.Handle ?? IntPtr.Zero;
        }
    }
}

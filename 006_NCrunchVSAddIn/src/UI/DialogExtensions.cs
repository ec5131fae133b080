using System;
using System.Windows.Forms;
using System.Windows.Interop;
using JalsaLix.Model.Client;
using nCrunch.Common;

namespace nCrunch.VSAddIn
{
    /// <summary>
    /// Opens the add-in's dialogs modally in front of the IDE's main window.
    /// </summary>
    public static class DialogExtensions
    {
        public static DialogResult ShowDialogInFront(this Form form)
        {
            var owner = mainWindowHandle();
            return owner == IntPtr.Zero ? form.ShowDialog() : form.ShowDialogInFront(owner);
        }

        public static bool? ShowDialogInFront(this System.Windows.Window window)
        {
            var owner = mainWindowHandle();
            if (owner != IntPtr.Zero)
                new WindowInteropHelper(window).Owner = owner;
            window.Topmost = true;
            window.Activated += clearTopmost;
            return window.ShowDialog();
        }

        /// <summary>
        /// A point in screen pixels of a WPF element as a WinForms point. The window handle names
        /// the editor window the point belongs to; screen coordinates need no conversion.
        /// </summary>
        public static System.Drawing.Point ToWinformsPoint(this System.Windows.Point point, IntPtr windowHandle)
        {
            return new System.Drawing.Point((int) Math.Round(point.X), (int) Math.Round(point.Y));
        }

        private static void clearTopmost(object sender, EventArgs e)
        {
            var window = (System.Windows.Window) sender;
            window.Activated -= clearTopmost;
            window.Topmost = false;
        }

        private static IntPtr mainWindowHandle()
        {
            return ServiceLocator.TryGet<IAutomationIntegratorShared>()?.GetMainWindowHandle() ?? IntPtr.Zero;
        }
    }
}

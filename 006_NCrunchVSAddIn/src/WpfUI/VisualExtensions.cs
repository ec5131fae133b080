using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace nCrunch.VSAddIn.WpfUI
{
    public static class VisualExtensions
    {
        /// <summary>
        /// The handle of the native window the element is shown in (the editor window), or zero
        /// while it is not shown.
        /// </summary>
        public static IntPtr GetParentWindowHandle(this Visual visual)
        {
            return (PresentationSource.FromVisual(visual) as HwndSource)?.Handle ?? IntPtr.Zero;
        }
    }
}

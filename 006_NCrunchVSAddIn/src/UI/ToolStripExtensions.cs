/*
 * Applies theme colours and DPI-based image sizes to WinForms tool strips. BindColors derives the
 * strip, border and hover colours by tinting the background toward the foreground and hands them
 * to a custom renderer; ScaleToolStripToCorrectDpi scales the 16-pixel base image size by the
 * host's factor.
 */
namespace nCrunch.VSAddIn.UI
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;
    using Client;
    using Common;
    using Core;

    public static class ToolStripExtensions
    {
        public static void BindColors(this ToolStrip toolstrip, LightweightColor foregroundColor, LightweightColor backgroundColor)
        {
            // Context menus keep their default colours when the IDE version is below VS2012.
            if (toolstrip is ContextMenuStrip && ServiceLocator.Get<IPackageServiceProvider>().IdeVersion < IDEVersion.VS2012)
                return;

            var backColor = Color.FromArgb(backgroundColor.Tint(foregroundColor, 10).ToArgb());
            toolstrip.BackColor = backColor;
            toolstrip.ForeColor = Color.FromArgb(foregroundColor.ToArgb());

            var borderColor = Color.FromArgb(backgroundColor.Tint(foregroundColor, 25).ToArgb());
            var buttonHoverColor = Color.FromArgb(backgroundColor.Tint(foregroundColor, 20).ToArgb());

            toolstrip.Renderer = new ColorAlignedToolStripRenderer(toolstrip.ForeColor, Color.FromArgb(backgroundColor.ToArgb()), borderColor, buttonHoverColor);
        }

        /// <summary>
        /// For example, a factor of 1.5 gives 24x24 images; the cast truncates, so 1.33 gives
        /// 21x21.
        /// </summary>
        public static void ScaleToolStripToCorrectDpi(this ToolStrip toolstrip, DockableWindow host)
            => toolstrip.ImageScalingSize = new Size((Int32)(16d * host.ScalingFactor), (Int32)(16d * host.ScalingFactor));
    }
}

/*
 * Derives tool strip colours from a foreground/background pair and sizes strip images to a host
 * window's scaling factor. BindColors passes the derived colours to a custom renderer.
 */
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Client;
using nCrunch.Common;
using nCrunch.Core;

namespace nCrunch.VSAddIn.UI
{
    public static class ToolStripExtensions
    {
        public static void BindColors(this ToolStrip toolstrip, LightweightColor foregroundColor, LightweightColor backgroundColor)
        {
            //Context menus have bugs with the color override in VS9 (solution indexer widget) and VS10 (editor lightbulb menu)
            if (toolstrip is ContextMenuStrip && ServiceLocator.Get<IPackageServiceProvider>().IdeVersion < IdeVersion.VS11)
                return;

            // The strip body uses the background tinted at 10, while the renderer gets the plain
            // background.
            var backColor = Color.FromArgb(backgroundColor.Tint(foregroundColor, 10).ToArgb());

            toolstrip.BackColor = backColor;
            toolstrip.ForeColor = Color.FromArgb(foregroundColor.ToArgb());
            // Separator (25) and selection (20) tint amounts differ from the body's 10, giving
            // each its own shade.
            var separatorColor = Color.FromArgb(backgroundColor.Tint(foregroundColor, 25).ToArgb());
            var selectionColor = Color.FromArgb(backgroundColor.Tint(foregroundColor, 20).ToArgb());

            toolstrip.Renderer = new ColorAlignedToolStripRenderer(toolstrip.ForeColor, Color.FromArgb(backgroundColor.ToArgb()), separatorColor, selectionColor);
        }

        public static void ScaleToolStripToCorrectDpi(this ToolStrip toolstrip, DockableWindow host)
        {
            // The int cast truncates, so factor 1.5 gives 24x24 and 1.3 gives 20x20.
            toolstrip.ImageScalingSize = new Size((int) (16 * (double) host.ScalingFactor), (int) (16 * (double) host.ScalingFactor));
        }
    }
}

/*
 * Extension methods that colour a ToolStrip from a foreground and background pair and size its
 * images to the host window's DPI scale.
 */
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Common;
using nCrunch.Core;

namespace nCrunch.VSAddIn.UI
{
	public static class ToolStripExtensions
	{
		public static void BindColors(this ToolStrip toolstrip, LightweightColor foregroundColor, LightweightColor backgroundColor)
		{
			// Context menus keep their default colours when the host Visual Studio version is
			// below VS11.
			if (toolstrip is ContextMenuStrip && ServiceLocator.Get<IPackageServiceProvider>().VisualStudioVersion < VisualStudioVersion.VS11)
			{
				return;
			}
			// Three shades come from passing 10, 20 and 25 to Tint against the foreground, and the
			// strip itself uses the 10 shade.
			Color color = Color.FromArgb(backgroundColor.Tint(foregroundColor, 10).ToArgb());
			toolstrip.BackColor = color;
			toolstrip.ForeColor = Color.FromArgb(foregroundColor.ToArgb());
			Color color2 = Color.FromArgb(backgroundColor.Tint(foregroundColor, 25).ToArgb());
			Color downButtonColor = Color.FromArgb(backgroundColor.Tint(foregroundColor, 20).ToArgb());
			toolstrip.Renderer = new ColorAlignedToolStripRenderer(toolstrip.ForeColor, Color.FromArgb(backgroundColor.ToArgb()), color2, downButtonColor);
		}

		public static void ScaleToolStripToCorrectDpi(this ToolStrip toolstrip, DockableWindow host)
		{
			// Images start from 16 pixels and the result is truncated, so a factor of 1.25 gives
			// 20x20.
			toolstrip.ImageScalingSize = new Size((int)(16.0 * (double)host.ScalingFactor), (int)(16.0 * (double)host.ScalingFactor));
		}
	}
}

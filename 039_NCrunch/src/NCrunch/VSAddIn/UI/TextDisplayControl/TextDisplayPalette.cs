/*
 * Derives every colour, brush and font the text display paints with from one foreground colour,
 * one background colour and a font, so changing any of these means building a new palette. The
 * faded, selection and link-strip colours come from Tint of the foreground with the background at
 * 31, 50 and 80, and the link colour from Tint with blue at 25.
 */
using System.Drawing;
using System.Drawing.Text;
using nCrunch.Core;

namespace nCrunch.VSAddIn.UI.TextDisplayControl
{
	public class TextDisplayPalette
	{
		public LightweightColor ForegroundColor;
		public LightweightColor FadedForegroundColor;
		public LightweightColor BackgroundColor;

        public Font HyperlinkFont;
        public Font PrimaryFont;

		public Color ForeColor;
		public Color FadedForeColor;
		public Color BackColor;
		public Color HyperlinkColor;

		public Color SelectionColor;

		public Brush HyperlinkBrush;
		public Brush ForegroundBrush;
		public Brush FadedForegroundBrush;
		public Brush SelectionBrush;
		public Brush HyperlinkMapBoundingBrush;

		public TextDisplayPalette(LightweightColor foregroundColor, LightweightColor backgroundColor, Font font)
		{
            PrimaryFont = font;
			// Built from name and size only, so any other style on the primary font, such as bold,
			// is replaced by underline.
			HyperlinkFont = new Font(font.Name, font.Size, FontStyle.Underline);

			ForegroundColor = foregroundColor;
			BackgroundColor = backgroundColor;

			ForeColor = Color.FromArgb(foregroundColor.ToArgb());
			FadedForeColor = Color.FromArgb(foregroundColor.Tint(backgroundColor, 31).ToArgb());
			BackColor = Color.FromArgb(backgroundColor.ToArgb());
			HyperlinkColor = Color.FromArgb(foregroundColor.Tint(LightweightColor.Colors.Blue, 25).ToArgb());
			SelectionColor = Color.FromArgb(foregroundColor.Tint(backgroundColor, 50).ToArgb());

			SelectionBrush = new SolidBrush(SelectionColor);
			HyperlinkBrush = new SolidBrush(HyperlinkColor);
			ForegroundBrush = new SolidBrush(ForeColor);
			FadedForegroundBrush = new SolidBrush(FadedForeColor);
			HyperlinkMapBoundingBrush = new SolidBrush(Color.FromArgb(foregroundColor.Tint(backgroundColor, 80).ToArgb()));
		}
	}
}

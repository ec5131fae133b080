/*
 * Derives what the text display draws with from a foreground colour, a background colour and a
 * font. It builds an underlined copy of the font for links and GDI+ colours, including a link
 * colour tinted 25 toward blue and a selection colour tinted 50 toward the background, each with a
 * solid brush. TextDisplay builds a new palette whenever its colours or font change.
 */
using System.Drawing;
using System.Drawing.Text;
using nCrunch.Core;
using nCrunch.Reflection;

namespace NCrunch.VSAddIn.UI.TextDisplayControl
{
    public class TextDisplayPalette
    {
        /// <summary>
        /// The source colours are kept so TextDisplay can rebuild the palette from them when only
        /// the font changes.
        /// </summary>
        public LightweightColor ForegroundColor;
        public LightweightColor BackgroundColor;
        public Font HyperlinkFont;
        public Font PrimaryFont;
        public Color ForeColor;
        public Color BackColor;
        public Color HyperlinkColor;
        public Color SelectionColor;

        public Brush HyperlinkBrush;
        public Brush ForegroundBrush;
        public Brush SelectionBrush;

        public TextDisplayPalette(LightweightColor foregroundColor, LightweightColor backgroundColor, Font font)
        {
            PrimaryFont = font;
            HyperlinkFont = new Font(font.Name, font.Size, FontStyle.Underline);

            ForegroundColor = foregroundColor;
            BackgroundColor = backgroundColor;

            ForeColor = Color.FromArgb(foregroundColor.ToArgb());
            BackColor = Color.FromArgb(backgroundColor.ToArgb());
            HyperlinkColor = Color.FromArgb(foregroundColor.Tint(LightweightColor.Colors.Blue, 25).ToArgb());
            SelectionColor = Color.FromArgb(foregroundColor.Tint(backgroundColor, 50).ToArgb());

            SelectionBrush = new SolidBrush(SelectionColor);
            HyperlinkBrush = new SolidBrush(HyperlinkColor);
            ForegroundBrush = new SolidBrush(ForeColor);
        }
    }
}

/*
 * Derives the drawing colours, brushes and fonts a text display needs from one foreground colour,
 * one background colour and a base font. The constructor computes every System.Drawing value up
 * front, mixing the foreground toward the background or toward blue with Tint, and stores them in
 * public fields for painting code to read.
 */
using System.Drawing;
using nCrunch.Core;

namespace nCrunch.VSAddIn.UI.TextDisplayControl
{
    public class TextDisplayPalette
    {
        #region Constructors

        public TextDisplayPalette(LightweightColor foregroundColor, LightweightColor backgroundColor, Font font)
        {
            PrimaryFont = font;
            // Only the name and size of the given font are reused, so any bold or italic style on
            // it is replaced by a plain underline.
            HyperlinkFont = new Font(font.Name, font.Size, FontStyle.Underline);

            ForegroundColor = foregroundColor;
            BackgroundColor = backgroundColor;

            ForeColor = Color.FromArgb(foregroundColor.ToArgb());
            // Each derived colour passes from LightweightColor through ToArgb into Color.FromArgb;
            // the faded and selection colours and the map bounding brush differ only in the weight
            // passed to Tint against the background.
            FadedForeColor = Color.FromArgb(foregroundColor.Tint(backgroundColor, 31).ToArgb());
            BackColor = Color.FromArgb(backgroundColor.ToArgb());
            HyperlinkColor = Color.FromArgb(foregroundColor.Tint(LightweightColor.Colors.Blue, 25).ToArgb());
            SelectionColor = Color.FromArgb(foregroundColor.Tint(backgroundColor, 50).ToArgb());
            // Brushes are built from the colour fields as they stand here, so reassigning a colour
            // field later leaves its brush unchanged.
            SelectionBrush = new SolidBrush(SelectionColor);
            HyperlinkBrush = new SolidBrush(HyperlinkColor);
            ForegroundBrush = new SolidBrush(ForeColor);
            FadedForegroundBrush = new SolidBrush(FadedForeColor);
            HyperlinkMapBoundingBrush = new SolidBrush(Color.FromArgb(foregroundColor.Tint(backgroundColor, 80).ToArgb()));
        }

        #endregion

        #region Properties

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

        #endregion
    }
}

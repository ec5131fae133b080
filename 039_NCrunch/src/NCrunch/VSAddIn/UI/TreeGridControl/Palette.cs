/*
 * Builds the pens, brushes, colours and fonts used for painting from one foreground and one
 * background colour. Most faded variants are the foreground tinted toward the background by a
 * given amount. The background shades go the other way, tinted toward the foreground by 10 or 20.
 * Font sizes are multiplied by the value from GetFontScale, and when no scaling service is passed
 * in, one is taken from the ServiceLocator.
 */
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Common;
using nCrunch.Core;

namespace nCrunch.VSAddIn.UI.TreeGridControl
{
    public class Palette
    {
        public Brush BlueTintedBrush;

        public Brush ForegroundBrush;
        public Brush BackroundBrush;
        public Pen ForegroundPen;
        public Pen ThickForegroundPen;
        public Pen DottedPen;
        public Pen Faded75ForegroundPen;
        public Pen Faded75Pen;
        public Pen FadedFocusPen;

        public Brush Faded95Brush;
        public Brush Faded90Brush;
        public Brush Faded85Brush;
        public Brush Faded80Brush;
        public Brush Faded75Brush;
        public Brush Faded50Brush;
        public Brush FadedBackgroundBrush;
        public Brush FadedBackgroundHighlightBrush;

        public Font Font;
        public Font AnnotationFont;

        /// <summary>
        /// Background is kept as a LightweightColor because the gradient start colour at the end of
        /// the constructor tints toward it.
        /// </summary>
        public LightweightColor Background;
        public Color BackgroundColor;
        public Color ForegroundColor;
        public Color Faded90Color;
        public Color StartGradientColor;
        public Color EndGradientColor;

        public Palette(LightweightColor foreground, LightweightColor background, IUIScaling uiScaling = null, Control control = null)
        {
            // A null argument falls back to the registered IUIScaling service, so GetFontScale
            // always receives a scaling service.
            uiScaling = uiScaling ?? ServiceLocator.Get<IUIScaling>();

            Background = background;

            var foregroundColor = Color.FromArgb(foreground.ToArgb());
            var backgroundColor = Color.FromArgb(background.ToArgb());

            // Faded90Color uses the same tint as Faded90Brush, so a colour and a brush of that
            // shade are both available.
            Faded90Color = Color.FromArgb(foreground.Tint(background, 90).ToArgb());

            ForegroundPen = new Pen(foregroundColor);
            ThickForegroundPen = new Pen(foregroundColor, 3);
            DottedPen = new Pen(foregroundColor) {DashStyle = System.Drawing.Drawing2D.DashStyle.Dot};
            Faded75ForegroundPen = new Pen(Color.FromArgb(foreground.Tint(background, 75).ToArgb()));
            Faded75Pen = new Pen(Color.FromArgb(foreground.Tint(background, 75).ToArgb()));
            Faded95Brush = new SolidBrush(Color.FromArgb(foreground.Tint(background, 95).ToArgb()));
            Faded90Brush = new SolidBrush(Color.FromArgb(foreground.Tint(background, 90).ToArgb()));
            Faded85Brush = new SolidBrush(Color.FromArgb(foreground.Tint(background, 85).ToArgb()));
            Faded80Brush = new SolidBrush(Color.FromArgb(foreground.Tint(background, 80).ToArgb()));
            Faded75Brush = new SolidBrush(Color.FromArgb(foreground.Tint(background, 75).ToArgb()));
            Faded50Brush = new SolidBrush(Color.FromArgb(foreground.Tint(background, 50).ToArgb()));

            FadedFocusPen = new Pen(Color.FromArgb(foreground.Tint(background, 45).ToArgb()));
            // Blue is tinted toward the background by 75 on dark backgrounds and by 92 on light
            // ones.
            BlueTintedBrush = background.IsDark
                                  ? new SolidBrush(Color.FromArgb(LightweightColor.Colors.Blue.Tint(background, 75).ToArgb()))
                                  : new SolidBrush(Color.FromArgb(LightweightColor.Colors.Blue.Tint(background, 92).ToArgb()));
            ForegroundBrush = new SolidBrush(foregroundColor);
            BackroundBrush = new SolidBrush(backgroundColor);

            FadedBackgroundBrush = new SolidBrush(Color.FromArgb(background.Tint(foreground, 10).ToArgb()));

            FadedBackgroundHighlightBrush = new SolidBrush(Color.FromArgb(background.Tint(foreground, 20).ToArgb()));

            BackgroundColor = backgroundColor;
            ForegroundColor = foregroundColor;

            var fontScale = GetFontScale(uiScaling, control);
            // Sizes are in points, the Font constructor's default unit, and the 8.25 and 7 base
            // sizes are scaled by the same factor.
            Font = new Font("Microsoft Sans Serif", 8.25f * fontScale);
            AnnotationFont = new Font("Microsoft Sans Serif", 7f * fontScale);

            // The gradient starts at the foreground tinted 70 toward the background and always
            // ends at orange.
            StartGradientColor = Color.FromArgb(new LightweightColor(ForegroundColor.ToArgb()).Tint(Background, 70).ToArgb());
            EndGradientColor = Color.Orange;
        }

        /// <summary>
        /// Returns the control's own scaling factor only when a control is given, the system scale
        /// is exactly 1.0, and the control's factor differs from it. For example, a system scale of
        /// 1.0 and a control factor of 1.5 give 1.5, making Font 8.25 × 1.5 = 12.375 points. Every
        /// other case, including a system scale above 1.0, returns 1.
        /// </summary>
        public static float GetFontScale(IUIScaling uiScaling, Control control)
        {
            if (control != null && uiScaling.GetSystemScale() == 1.0 && uiScaling.GetScalingFactor(control) != uiScaling.GetSystemScale())
                return (float)uiScaling.GetScalingFactor(control);

            return 1.0f;
        }
    }
}

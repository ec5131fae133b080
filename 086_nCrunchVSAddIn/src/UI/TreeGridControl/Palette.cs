/*
 * Turns a foreground and background LightweightColor pair into the GDI+ pens, brushes, colors and
 * fonts that the tree grid draws with. The constructor does all the work: it converts each color
 * with ToArgb, blends the two colors at fixed Tint amounts to get graded shades, and sizes two
 * fonts by a DPI-adjusted scale. Every member is a public field, filled once here and read by
 * drawing code.
 */
using System.Drawing;
using nCrunch.Common;
using nCrunch.Core;
using nCrunch.VSAddIn;
using Color = System.Drawing.Color;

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
        public Font Font;
        public Font AnnotationFont;
        /// <summary>
        /// Kept as a LightweightColor rather than only as a System.Drawing Color, because the
        /// constructor's last Tint step reads it back.
        /// </summary>
        public LightweightColor Background;
        public Color BackgroundColor;
        public Color ForegroundColor;
        public Brush Faded95Brush;
        public Brush Faded90Brush;
        public Brush Faded85Brush;
        public Brush Faded80Brush;
        public Brush Faded75Brush;
        public Brush Faded50Brush;
        public Brush FadedBackgroundBrush;
        public Brush FadedBackgroundHighlightBrush;
        public Color Faded90Color;
        public Color StartGradientColor;
        public Color EndGradientColor;

        public Palette( LightweightColor foreground, LightweightColor background, float scalingFactor = 1.0f)
        {
            Background = background;

            var foregroundColor = Color.FromArgb( foreground.ToArgb() );
            var backgroundColor = Color.FromArgb( background.ToArgb() );
            // Built with the same Tint call and amount as Faded90Brush, so code that needs a plain
            // Color matches that brush.
            Faded90Color = Color.FromArgb( foreground.Tint( background, 90 ).ToArgb() );

            ForegroundPen = new Pen( foregroundColor );
            ThickForegroundPen = new Pen( foregroundColor, 3.0f );
            DottedPen = new Pen( foregroundColor ) {DashStyle = System.Drawing.Drawing2D.DashStyle.Dot};
            Faded75Pen = new Pen( Color.FromArgb( foreground.Tint( background, 75 ).ToArgb() ) );
            Faded95Brush = new SolidBrush( Color.FromArgb( foreground.Tint( background, 95 ).ToArgb() ) );
            Faded90Brush = new SolidBrush( Color.FromArgb( foreground.Tint( background, 90 ).ToArgb() ) );
            Faded85Brush = new SolidBrush( Color.FromArgb( foreground.Tint( background, 85 ).ToArgb() ) );
            Faded80Brush = new SolidBrush( Color.FromArgb( foreground.Tint( background, 80 ).ToArgb() ) );
            Faded75Brush = new SolidBrush( Color.FromArgb( foreground.Tint( background, 75 ).ToArgb() ) );
            Faded50Brush = new SolidBrush( Color.FromArgb( foreground.Tint( background, 50 ).ToArgb() ) );
            FadedFocusPen = new Pen( Color.FromArgb( foreground.Tint( background, 45 ).ToArgb() ) );

            // Dark and light backgrounds get different Tint amounts for the blue brush: 75 when
            // IsDark is true, 92 otherwise.
            if (background.IsDark)
                BlueTintedBrush = new SolidBrush( Color.FromArgb( LightweightColor.Colors.Blue.Tint( background, 75 ).ToArgb() ) );
            else
                BlueTintedBrush = new SolidBrush( Color.FromArgb( LightweightColor.Colors.Blue.Tint( background, 92 ).ToArgb() ) );    

            ForegroundBrush = new SolidBrush( foregroundColor );
            BackroundBrush = new SolidBrush( backgroundColor );

            // The argument order is reversed here: the background is tinted toward the foreground,
            // at 10 and 20, unlike the brushes above.
            FadedBackgroundBrush = new SolidBrush( Color.FromArgb( background.Tint( foreground, 10 ).ToArgb() ) );
            FadedBackgroundHighlightBrush = new SolidBrush( Color.FromArgb( background.Tint( foreground, 20 ).ToArgb() ) );

            BackgroundColor = backgroundColor;
            ForegroundColor = foregroundColor;
            
            // The caller's scale is divided by the value GetSystemDpi returns. For example, with
            // scalingFactor 1.0 and a return of 1.25, fontScaling is 0.8, so Font becomes 6.6 and
            // AnnotationFont becomes 5.6.
            var fontScaling = (float)( scalingFactor / ServiceLocator.Get<IUIScaling>().GetSystemDpi() );
            Font = new Font( NCrunchEnvironment.GeistMonoFontName, 8.25f * fontScaling );
            AnnotationFont = new Font( NCrunchEnvironment.GeistMonoFontName, 7.0f * fontScaling  );

            // This line reads the ForegroundColor and Background fields, so it must stay after the
            // lines that assign them.
            StartGradientColor = Color.FromArgb( new LightweightColor( ForegroundColor.ToArgb() ).Tint( Background, 70 ).ToArgb() );
            EndGradientColor = Color.Orange;
        }
    }
}

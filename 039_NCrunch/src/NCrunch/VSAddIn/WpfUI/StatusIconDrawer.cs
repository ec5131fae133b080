/*
 * Renders a status icon state as a DrawingImage. It layers an outer circle, lines radiating from
 * the centre for each spinner colour, an inner filled circle inset by 10% of the diameter, and
 * finally text or a pause glyph. Because the inner circle is drawn after the spinners, it covers
 * their inner part and leaves only the band between the two circles visible. Text drawings are
 * cached by text and colour, and the cache is dropped whenever the diameter changes. Every brush,
 * pen and drawing is frozen, which makes it immutable in WPF.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Core;

namespace nCrunch.VSAddIn.WpfUI
{
    public class StatusIconDrawer
    {
        /// <summary>
        /// Cached drawings are laid out for one diameter, but the key holds no diameter, so
        /// CreateDrawing clears the cache whenever the diameter changes.
        /// </summary>
        private readonly Dictionary<TextCacheKey, GeometryDrawing> _textGeometryCache = new Dictionary<TextCacheKey,GeometryDrawing>();
        /// <summary>
        /// The value -1 differs from any real diameter, so the first call resets the cache and
        /// records the size.
        /// </summary>
        private double _lastDiameter = -1;

        public DrawingImage CreateDrawing(StatusIconState iconState, double spinStep, double diameter)
        {
            // Any difference larger than double.Epsilon counts as a new diameter.
            if(Math.Abs(diameter - _lastDiameter) >  double.Epsilon)
            {
                _textGeometryCache.Clear();
                _lastDiameter = diameter;
            }

            // For a diameter of 20 the margin is 2 and the core width 16, so the inner circle
            // fills the rectangle (2,2,16,16).
            var coreMargin = diameter * 0.1;
            double coreWidth = diameter - (coreMargin * 2);

            var innerCircleDrawing = getInnerCircleDrawing(coreMargin, coreWidth, iconState);
            var outerCircleDrawing = getOuterCircleDrawing(diameter, iconState);
            var innerCircleTextureDrawing = getInnerDrawing(diameter, iconState);

            var spinnerDrawings = getSpinners(diameter, spinStep, iconState);

            // Children are drawn in the order added, so later ones paint over earlier ones.
            var drawingGroup = new DrawingGroup();
            drawingGroup.Children.Add(outerCircleDrawing);
            spinnerDrawings.Do(drawingGroup.Children.Add);
            drawingGroup.Children.Add(innerCircleDrawing);
            drawingGroup.Children.Add(innerCircleTextureDrawing);

            return new DrawingImage(drawingGroup);
        }

        private GeometryDrawing[] getSpinners(double rectangleWidth, double spinStep, StatusIconState iconState)
        {
            // One point per spinner colour, capped at ten by the calculator. The point array is
            // therefore never longer than SpinnerColors, which keeps the colour index below in
            // range.
            var spinnerPoints = CirclePointCalculator.GetSpinnerPoints(spinStep, rectangleWidth, iconState.SpinnerColors.Length);
            var drawings = new GeometryDrawing[spinnerPoints.Length];

            var rectangleMiddlePoint = rectangleWidth/2;
            var middlePoint = new Point(rectangleMiddlePoint, rectangleMiddlePoint);

            for (var spinnerIndex = 0; spinnerIndex < spinnerPoints.Length; spinnerIndex++)
            {
                var circlePoint = spinnerPoints[spinnerIndex];
                // The calculator returns offsets from the centre; shifting by half the width moves
                // them into the icon box. With width 20, an angle of 0 gives (0,-10), which
                // becomes (10,0).
                circlePoint.X += rectangleMiddlePoint;
                circlePoint.Y += rectangleMiddlePoint;

                // A line geometry has no area, so only the 2.5-wide pen is visible; the fill brush
                // has no visible effect.
                var brush = new SolidColorBrush(getColor(iconState.SpinnerColors[spinnerIndex]));
                brush.Freeze();
                var pen = new System.Windows.Media.Pen(brush, 2.5);
                pen.Freeze();
                var lineGeometery = new LineGeometry(middlePoint, circlePoint);
                var drawing = new GeometryDrawing(brush, pen, lineGeometery);
                drawing.Freeze();
                drawings[spinnerIndex] = drawing;
            }

            return drawings;
        }

        private GeometryDrawing getInnerCircleDrawing(double margin, double coreWidth, StatusIconState iconState)
        {
            var solidColorBrush = new SolidColorBrush(getColor(iconState.InnerCircleColor));
            solidColorBrush.Freeze();
            var geometry = new EllipseGeometry(new Rect(margin, margin, coreWidth, coreWidth));
            var pen = new System.Windows.Media.Pen(solidColorBrush, .6);
            pen.Freeze();
            var drawing = new GeometryDrawing(solidColorBrush, pen, geometry);
            drawing.Freeze();
            return drawing;
        }

        private GeometryDrawing getOuterCircleDrawing(double rectangleWidth, StatusIconState iconState)
        {
            var geometry = new EllipseGeometry(new Rect(0, 0, rectangleWidth, rectangleWidth));
            var brush = new SolidColorBrush(getColor(iconState.OuterCircleColor));
            brush.Freeze();
            var pen = new System.Windows.Media.Pen(brush, .6);
            pen.Freeze();
            var drawing = new GeometryDrawing(brush, pen, geometry);
            drawing.Freeze();
            return drawing;
        }

        private GeometryDrawing getInnerDrawing(double rectangleWidth, StatusIconState iconState)
        {
            // The exact text "| |" is drawn as two vertical bars instead of as text.
            if (iconState.Text == "| |")
                return drawPause(rectangleWidth, iconState);

            return getTextDrawing(rectangleWidth, iconState);
        }

        private GeometryDrawing drawPause(double rectangleWidth, StatusIconState iconState)
        {
            var brush = new SolidColorBrush(getColor(iconState.TextColor));
            brush.Freeze();
            var pen = new System.Windows.Media.Pen(brush, 1.1);
            pen.Freeze();

            // With width 20, middle is 10 and innerMargin is about 3.33, so the bars run at x=8
            // and x=12 from y≈6.67 to y≈13.33. Their 4-unit spacing does not scale with the width.
            var middle = rectangleWidth * 0.5;
            var innerMargin = rectangleWidth * 0.16666;

            var group = new GeometryGroup();
            group.Children.Add(new LineGeometry(new Point(middle - 2, middle - innerMargin), new Point(middle - 2, middle + innerMargin)));
            group.Children.Add(new LineGeometry(new Point(middle + 2, middle - innerMargin), new Point(middle + 2, middle + innerMargin)));
            group.Freeze();
            var drawing = new GeometryDrawing(brush, pen, group);
            drawing.Freeze();

            return drawing;
        }

        private GeometryDrawing getTextDrawing(double rectangleWidth, StatusIconState iconState)
        {
            var cacheKey = new TextCacheKey(iconState.Text, iconState.TextColor);

            // A non-null cached drawing is returned as is, skipping text layout.
            var textDrawing = _textGeometryCache.TryGet(cacheKey);

            if (textDrawing != null)
                return textDrawing;

            var brush = new SolidColorBrush(getColor(iconState.TextColor));
            brush.Freeze();
            var pen = new System.Windows.Media.Pen(brush, .6);
            pen.Freeze();

            var middle = rectangleWidth * 0.5;

            var formattedText = new FormattedText(iconState.Text, CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight, new Typeface("Arial"), getFontSizeForText(iconState.Text), brush);
            // Offsetting the origin by half the text's width and height centres the glyphs on the
            // icon's middle point.
            var textGeometry = formattedText.BuildGeometry(new Point(middle - (formattedText.Width*0.5), middle - (formattedText.Height*0.5)));

            textGeometry.Freeze();
            textDrawing = new GeometryDrawing(brush, pen, textGeometry);
            textDrawing.Freeze();

            _textGeometryCache.Add(cacheKey, textDrawing);

            return textDrawing;
        }

        /// <summary>
        /// One or two characters give size 10, three give 9, four give 7, and any other length,
        /// including empty, gives 6.
        /// </summary>
        private double getFontSizeForText(string text)
        {
            switch (text.Length)
            {
                case 1:
                case 2:
                    return 10;

                case 3:
                    return 9;

                case 4:
                    return 7;
            }

            return 6;
        }

        /// <summary>
        /// Cache key with value equality on text and colour; its hash combines the two with XOR.
        /// </summary>
        private class TextCacheKey
        {
            private readonly string _text;
            private readonly LightweightColor _color;

            public TextCacheKey(string text, LightweightColor color)
            {
                _color = color;
                _text = text;
            }

            public override int GetHashCode() => _text.GetHashCode() ^ _color.GetHashCode();

            public override bool Equals(object obj)
            {
                if (obj == null)
                    return false;
                var keyObject = obj as TextCacheKey;

                if (keyObject == null)
                    return false;

                if (keyObject._text.Equals(_text))
                    return keyObject._color.Equals(_color);

                return false;
            }
        }

        /// <summary>
        /// Copies the alpha, red, green and blue channels directly into a WPF Color.
        /// </summary>
        private Color getColor(LightweightColor color) => Color.FromArgb(color.Alpha, color.Red, color.Green, color.Blue);
    }
}

/*
 * Renders the status icon as a WPF DrawingImage from an icon state, a spin angle and a diameter.
 * It stacks an outer circle, spinner lines from the centre, an inner circle and either a pause
 * mark or centred text. Every brush, pen and drawing is frozen. Text drawings are cached by text
 * and colour, and the cache is emptied whenever the diameter changes, because the cached text is
 * positioned for one size.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Core;
using FormattedText = System.Windows.Media.FormattedText;

namespace nCrunch.VSAddIn.WpfUI
{
    public class StatusIconDrawer
    {
        /// <summary>
        /// The key holds no diameter, so CreateDrawing must clear this when the size changes.
        /// </summary>
        private readonly Dictionary<TextCacheKey, GeometryDrawing> _textGeometryCache = new Dictionary<TextCacheKey, GeometryDrawing>();

        /// <summary>
        /// Starts at -1 so the first call always counts as a size change.
        /// </summary>
        private double _lastDiameter = -1;

        public DrawingImage CreateDrawing(StatusIconState iconState, double spinStep, double diameter)
        {
            // Cached text was built for one diameter, so a size change empties the cache.
            if (System.Math.Abs(diameter - _lastDiameter) > double.Epsilon)
            {
                _textGeometryCache.Clear();
                _lastDiameter = diameter;
            }

            // Example: diameter 16 gives a margin of 1.6 and an inner circle 12.8 wide, inset by
            // the margin on each side.
            var coreMargin = diameter * 0.1;
            var coreWidth = diameter - (coreMargin * 2);

            // Stacking order: outer circle, spinner lines, the inner circle over their inner ends,
            // then the text or pause mark.
            var drawingGroup = new DrawingGroup();
            drawingGroup.Children.Add(getOuterCircleDrawing(diameter, iconState));
            getSpinners(diameter, spinStep, iconState).Do(drawingGroup.Children.Add);
            drawingGroup.Children.Add(getInnerCircleDrawing(coreMargin, coreWidth, iconState));
            drawingGroup.Children.Add(getInnerDrawing(diameter, iconState));

            return new DrawingImage(drawingGroup);
        }

        /// <summary>
        /// One line per spinner colour, capped at 10 by CirclePointCalculator. Each point is an
        /// offset from the centre, so it is shifted by half the width to get absolute coordinates.
        /// The line runs from the centre to that point, drawn 2.5 wide in colour i.
        /// </summary>
        private GeometryDrawing[] getSpinners(double rectangleWidth, double spinStep, StatusIconState iconState)
        {
            var spinnerPoints = CirclePointCalculator.GetSpinnerPoints(spinStep, rectangleWidth, iconState.SpinnerColors.Length);
            var spinners = new GeometryDrawing[spinnerPoints.Length];
            var position = rectangleWidth/2;
            var point = new Point(position, position);

            for (var i = 0; i < spinnerPoints.Length; i++)
            {
                var spinPoint = spinnerPoints[i];
                spinPoint.X += position;
                spinPoint.Y += position;

                var brush = new SolidColorBrush(getColor(iconState.SpinnerColors[i]));
                brush.Freeze();

                var pen = new Pen(brush, 2.5);
                pen.Freeze();

                var spinner = new LineGeometry(point, spinPoint);
                var spinDrawing = new GeometryDrawing(brush, pen, spinner);
                spinDrawing.Freeze();

                spinners[i] = spinDrawing;
            }

            return spinners;
        }

        private GeometryDrawing getInnerCircleDrawing(double margin, double coreWidth, StatusIconState iconState)
        {
            var innerCircleBrush = new SolidColorBrush(getColor(iconState.InnerCircleColor));
            innerCircleBrush.Freeze();

            // Square bounds inset by the margin on every side, so the circle shares the outer
            // circle's centre.
            var innerCircle = new EllipseGeometry(new Rect(margin, margin, coreWidth, coreWidth));

            var innerCirclePen = new Pen(innerCircleBrush, 0.6);
            innerCirclePen.Freeze();

            var innerCircleDrawing = new GeometryDrawing(innerCircleBrush, innerCirclePen, innerCircle);
            innerCircleDrawing.Freeze();

            return innerCircleDrawing;
        }

        private GeometryDrawing getOuterCircleDrawing(double rectangleWidth, StatusIconState iconState)
        {
            var outerCircle = new EllipseGeometry(new Rect(0, 0, rectangleWidth, rectangleWidth));

            var outerCircleBrush = new SolidColorBrush(getColor(iconState.OuterCircleColor));
            outerCircleBrush.Freeze();

            var outerCirclePen = new Pen(outerCircleBrush, 0.6);
            outerCirclePen.Freeze();

            var outerCircleDrawing = new GeometryDrawing(outerCircleBrush, outerCirclePen, outerCircle);
            outerCircleDrawing.Freeze();

            return outerCircleDrawing;
        }

        private GeometryDrawing getInnerDrawing(double rectangleWidth, StatusIconState iconState)
        {
            // The exact text "| |" is drawn as two lines instead of glyphs; any other text goes
            // through the cached text drawing.
            if (iconState.Text == "| |")
                return drawPause(rectangleWidth, iconState);

            return getTextDrawing(rectangleWidth, iconState);
        }

        private GeometryDrawing drawPause(double rectangleWidth, StatusIconState iconState)
        {
            var textBrush = new SolidColorBrush(getColor(iconState.TextColor));
            textBrush.Freeze();

            var pen = new Pen(textBrush, 1.1);
            pen.Freeze();

            var position = rectangleWidth*0.5;
            var verticalMargin = rectangleWidth*0.16666;
            var geometryGroup = new GeometryGroup();
            geometryGroup.Children.Add(new LineGeometry(new Point(position - 2.0, position - verticalMargin), new Point(position - 2.0, position + verticalMargin)));
            geometryGroup.Children.Add(new LineGeometry(new Point(position + 2.0, position - verticalMargin), new Point(position + 2.0, position + verticalMargin)));
            geometryGroup.Freeze();

            var textDrawing = new GeometryDrawing(textBrush, pen, geometryGroup);
            textDrawing.Freeze();

            return textDrawing;
        }

        /// <summary>
        /// On a cache miss the text is laid out in Arial at a size chosen by its length. It is
        /// centred by shifting half its measured width and height from the middle, frozen and
        /// stored. A hit returns the stored drawing as it is.
        /// </summary>
        private GeometryDrawing getTextDrawing(double rectangleWidth, StatusIconState iconState)
        {
            var cacheKey = new TextCacheKey(iconState.Text, iconState.TextColor);
            var textDrawing = _textGeometryCache.TryGet(cacheKey);
            if (textDrawing == null)
            {
                var textBrush = new SolidColorBrush(getColor(iconState.TextColor));
                textBrush.Freeze();

                var textPen = new Pen(textBrush, 0.6);
                textPen.Freeze();

                var position = rectangleWidth * 0.5;
                var formattedText = new FormattedText(iconState.Text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Arial"), getFontSizeForText(iconState.Text), textBrush);
                var textGeometry = formattedText.BuildGeometry(new Point(position - formattedText.Width * 0.5, position - formattedText.Height * 0.5));
                textGeometry.Freeze();

                textDrawing = new GeometryDrawing(textBrush, textPen, textGeometry);
                textDrawing.Freeze();
                _textGeometryCache.Add(cacheKey, textDrawing);
            }

            return textDrawing;
        }

        /// <summary>
        /// Shorter text gets a larger font: length 1 or 2 gives 10, 3 gives 9, 4 gives 7, and
        /// longer text gives 6.
        /// </summary>
        private double getFontSizeForText(string text)
        {
            switch(text.Length)
            {
                case 1:
                case 2:
                    return 10;
                case 3:
                    return 9;
                case 4:
                    return 7;
                default:
                    return 6;
            }
        }

        private Color getColor(LightweightColor color)
        {
            return Color.FromArgb(color.Alpha, color.Red, color.Green, color.Blue);
        }

        /// <summary>
        /// Equal when both text and colour are equal. The hash combines both with XOR, matching
        /// Equals.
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

            public override int GetHashCode()
            {
                return _text.GetHashCode() ^ _color.GetHashCode();
            }

            public override bool Equals(object obj)
            {
                if (obj == null)
                    return false;

                var other = obj as TextCacheKey;
                if (other == null)
                    return false;

                return other._text.Equals(_text) && other._color.Equals(_color);
            }
        }
    }
}

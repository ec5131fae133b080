/*
 * Renders a round status icon as a WPF DrawingImage built from frozen geometry drawings.
 * CreateDrawing derives a border width and an inner-circle size from the diameter. It then builds
 * an outer disc, spinner lines from the centre, an inner disc and a foreground glyph, and stacks
 * them in that order so later layers paint over earlier ones. The foreground is either two
 * vertical bars or rendered text. Text drawings are cached per text and colour in a dictionary
 * that each instance owns and that only grows. All colours come from the LightweightColor values
 * in a StatusIconSpecification.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using nCrunch.Common;
using nCrunch.Core;

namespace nCrunch.VSIntegration2010.StatusIcon
{
	public class StatusIconDrawer
	{
		/// <summary>
		/// Reuses frozen text drawings across calls. It is keyed only on text and colour and
		/// nothing removes entries, so it holds one entry for each distinct pair it has seen.
		/// </summary>
		private readonly Dictionary<TextGeometryDrawingKey, GeometryDrawing> _textGeometryCache = new Dictionary<TextGeometryDrawingKey, GeometryDrawing>(); 

		public StatusIconDrawer()
		{
		}

		/// <summary>
		/// Returns a new DrawingImage on every call, whose outer disc spans 0 to diameter on both
		/// axes.
		/// </summary>
		public DrawingImage CreateDrawing(StatusIconSpecification specification, double spinStep, double diameter)
		{
			// The border is a tenth of the diameter, and the inner circle fills what remains after
			// a border on each side. For example, diameter 20 gives border 2 and an inner circle
			// 16 wide placed at (2,2).
			var borderSize = diameter*0.1;

			var circleSize = diameter - borderSize*2;

			var innerCircle = CreateInnerCircleDrawing(borderSize, circleSize, specification);
			var outerCircle = CreateOuterCircleDrawing(diameter, specification);
			var foregroundText = CreateForegroundTextDrawing(diameter, specification);
			// The diameter and spin step are passed in that order, so inside CreateSpinnerDrawings
			// the parameter named borderSize holds the diameter and circleSize holds the spin
			// step.
			var spinnerDrawings = CreateSpinnerDrawings(diameter, spinStep, specification);
			
			var parentDrawingGroup = new DrawingGroup();

			// Order matters here. The inner circle is added after the spinners, so it paints over
			// the part of each spinner line near the centre. Where its colour is opaque, only the
			// stretch in the border ring stays visible. The text goes last so it sits on top.
			parentDrawingGroup.Children.Add(outerCircle);
		    spinnerDrawings.Do(parentDrawingGroup.Children.Add);
			parentDrawingGroup.Children.Add(innerCircle);
			parentDrawingGroup.Children.Add(foregroundText);

			return new DrawingImage(parentDrawingGroup);
		}

		/// <summary>
		/// Builds one line per point returned by CirclePointCalculator, asked for as many points as
		/// there are spinner colours. Each line runs from the icon centre, and the same index picks
		/// its colour from SpinnerColors.
		/// </summary>
		private GeometryDrawing[] CreateSpinnerDrawings(double borderSize, double circleSize, StatusIconSpecification specification)
		{
			var spinnerPoints = CirclePointCalculator.GetSpinnerPoints(circleSize, borderSize, specification.SpinnerColors.Length);
			var spinnerDrawings = new GeometryDrawing[spinnerPoints.Length];

			// With the diameter in the first parameter, half of it is the centre coordinate, so a
			// diameter of 20 puts the centre at (10,10).
			var halfBorderSize = borderSize/2.0;

			var center = new Point(halfBorderSize, halfBorderSize);

			for (var spinnerIndex = 0; spinnerIndex < spinnerPoints.Length; spinnerIndex++)
			{
				var spinner = spinnerPoints[spinnerIndex];

				// Each calculated point is shifted by that same half, which treats the points as
				// offsets from the centre in icon coordinates.
				spinner.X += halfBorderSize;
				spinner.Y += halfBorderSize;

				var spinnerBrush = new SolidColorBrush(ToColor(specification.SpinnerColors[spinnerIndex]));
				// Freezing makes the brush, pen and drawing unmodifiable, which lets WPF share
				// them and skip change tracking.
				spinnerBrush.Freeze();

				var spinnerPen = new Pen(spinnerBrush, 2.5);
				spinnerPen.Freeze();

				var spinnerGeometry = new LineGeometry(center, spinner);

				var spinnerDrawing = new GeometryDrawing(spinnerBrush, spinnerPen, spinnerGeometry);
				spinnerDrawing.Freeze();

				spinnerDrawings[spinnerIndex] = spinnerDrawing;
			}

			return spinnerDrawings;
		}

		/// <summary>
		/// Fills and outlines an ellipse in the inner colour, within the square placed at the
		/// border offset with the given circle size.
		/// </summary>
		private GeometryDrawing CreateInnerCircleDrawing(double borderSize, double circleSize, StatusIconSpecification specification)
		{
			var innerCircleBrush = new SolidColorBrush(ToColor(specification.InnerCircleColor));
			innerCircleBrush.Freeze();

			var innerGeometry = new EllipseGeometry(new Rect(borderSize, borderSize, circleSize, circleSize));

			var innerCirclePen = new Pen(innerCircleBrush, 0.6);
			innerCirclePen.Freeze();

			var innerDrawing = new GeometryDrawing(innerCircleBrush, innerCirclePen, innerGeometry);
			innerDrawing.Freeze();

			return innerDrawing;
		}

		private GeometryDrawing CreateOuterCircleDrawing(double diameter, StatusIconSpecification specification)
		{
			// The outer disc spans the full diameter from the origin, so it sets the icon's extent
			// and shows as the ring around the inner circle.
			var outerGeometry = new EllipseGeometry(new Rect(0, 0, diameter, diameter));

			var outerCircleBrush = new SolidColorBrush(ToColor(specification.OuterCircleColor));
			outerCircleBrush.Freeze();

			var outerCirclePen = new Pen(outerCircleBrush, 0.6);
			outerCirclePen.Freeze();

			var outerDrawing = new GeometryDrawing(outerCircleBrush, outerCirclePen, outerGeometry);
			outerDrawing.Freeze();

			return outerDrawing;
		}

		private GeometryDrawing CreateForegroundTextDrawing(double diameter, StatusIconSpecification specification)
		{
			// Only the exact text "||" is drawn as two bars instead of glyphs. Any other text,
			// including empty text, goes through the cached text path.
			return specification.Text == "||" 
                ? CreateStopCharGeometry(diameter, specification) 
                : CreateTextGeometry(diameter, specification);
		}

        private GeometryDrawing CreateStopCharGeometry(double diameter, StatusIconSpecification specification)
        {
            var foregroundColor = ToColor(specification.TextColor);

            var foregroundBrush = new SolidColorBrush(foregroundColor);
            foregroundBrush.Freeze();

            var foregroundPen = new Pen(foregroundBrush, 1.1);
            foregroundPen.Freeze();

            // The bars sit 2 units either side of the centre and reach about a sixth of the
            // diameter above and below it. For example, diameter 18 gives bars at x 7 and 11
            // running from about y 6 to 12.
            var center = diameter*0.5;

            var vertBarHeight = diameter * 0.16666;

            var geomGroup = new GeometryGroup();
            geomGroup.Children.Add(new LineGeometry(new Point(center - 2, center - vertBarHeight), new Point(center - 2, center + vertBarHeight)));
            geomGroup.Children.Add(new LineGeometry(new Point(center + 2, center - vertBarHeight), new Point(center + 2, center + vertBarHeight)));
            // This drawing is not cached, so it is rebuilt on every call.
            geomGroup.Freeze();

            var foregroundDrawing = new GeometryDrawing(foregroundBrush, foregroundPen, geomGroup);
            foregroundDrawing.Freeze();

            return foregroundDrawing;
        }

        private GeometryDrawing CreateTextGeometry(double diameter, StatusIconSpecification specification)
        {
            // The key leaves out the diameter, so a cached drawing keeps the centring computed
            // from the diameter of the call that first built it.
            var key = new TextGeometryDrawingKey(specification.Text, specification.TextColor);

            // A null result from TryGet is treated as a miss; the drawing is then built and stored
            // under the key.
            var foregroundDrawing = _textGeometryCache.TryGet(key);

            if (foregroundDrawing == null)
            {
                var foregroundColor = ToColor(specification.TextColor);

                var foregroundBrush = new SolidColorBrush(foregroundColor);
                foregroundBrush.Freeze();

                var foregroundPen = new Pen(foregroundBrush, 0.6);
                foregroundPen.Freeze();

                var center = diameter*0.5;

                var formattedText = new FormattedText(
                    specification.Text,
                    CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    new Typeface(@"Verdana Bold"),
                    GetFontSize(specification.Text),
                    foregroundBrush);

                // Subtracting half the measured width and height from the centre places the text's
                // layout box centred on the icon.
                var foregroundText = formattedText.BuildGeometry(new Point(center - formattedText.Width*0.5, center - formattedText.Height*0.5));
                foregroundText.Freeze();

                foregroundDrawing = new GeometryDrawing(foregroundBrush, foregroundPen, foregroundText);
                foregroundDrawing.Freeze();

                _textGeometryCache.Add(key, foregroundDrawing);
            }

            return foregroundDrawing;
        }

	    /// <summary>
	    /// Shorter text gets a larger font. One or two characters give 10, three give 9, four give
	    /// 7, and anything else, including empty text, gives 6. Null text would throw on Length.
	    /// </summary>
	    private double GetFontSize(string text)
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

		private Color ToColor(LightweightColor color)
		{
			// Maps each channel straight across, alpha included.
			return Color.FromArgb(color.Alpha, color.Red, color.Green, color.Blue);
		}

        /// <summary>
        /// Dictionary key with value equality on text plus colour. Colour equality and hashing rely
        /// on LightweightColor's own Equals and GetHashCode.
        /// </summary>
        private sealed class TextGeometryDrawingKey
        {
            private readonly string _text;
            private readonly LightweightColor _color;

            public TextGeometryDrawingKey(string text, LightweightColor color)
            {
                _color = color;
                _text = text;
            }

            public override int GetHashCode()
            {
                // XOR combines the two hashes; a null text would throw here.
                return _text.GetHashCode() ^ _color.GetHashCode();
            }

            public override bool Equals(object obj)
            {
                if (obj == null)
                {
                    return false;
                }

                var other = obj as TextGeometryDrawingKey;

                // The as-cast turns an object of any other type into null, so comparing against it
                // returns false.
                return other != null && other._text.Equals(_text) && other._color.Equals(_color);
            }
        }
	}
}

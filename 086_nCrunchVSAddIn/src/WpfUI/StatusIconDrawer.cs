/*
 * Renders the engine status icon as a DrawingImage from an engine-state summary. The image has an
 * outer circle, spinner lines radiating from the centre, a smaller inner circle over them, and on
 * top either two pause bars or the state's text. Every piece uses frozen brushes, pens and
 * geometries. Text drawings are cached per text-and-colour pair for the life of the instance,
 * while all other parts are rebuilt on each call.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using nCrunch.Client.UI.EngineState;
using nCrunch.Common.Containers;
using nCrunch.Core;

namespace nCrunch.VSAddIn.WpfUI
{
    public class StatusIconDrawer
    {
        /// <summary>
        /// The key holds only the text and colour, not the diameter, so a cached text drawing is
        /// reused even when a later call passes a different diameter.
        /// </summary>
        private readonly Dictionary<StatusIconCacheKey, GeometryDrawing> cachedDrawings = new Dictionary<StatusIconCacheKey, GeometryDrawing>();

        public DrawingImage CreateDrawing(EngineStateSummary specification, double spinStep, double diameter)
        {
            // The inner circle is inset by 10 percent of the diameter on each side; for a diameter
            // of 20, it starts at 2 and is 16 across.
            var num = diameter * 0.1;
            var diameter2 = diameter - num * 2;
            var innerCircleDrawing = GetInnerCircleDrawing(num, diameter2, specification);
            var outerCircleDrawing = GetOuterCircleDrawing(diameter, specification);
            var joystickDrawing = GetJoystickDrawing(diameter, specification);
            GeometryDrawing[] lineDrawings = GetSpinnerDrawings(diameter, spinStep, specification);
            // Children are added in painting order, so the inner circle covers the inner ends of
            // the spinner lines and the text or pause bars sit on top.
            var drawingGroup = new DrawingGroup();
            drawingGroup.Children.Add(outerCircleDrawing);
            lineDrawings.Do(drawingGroup.Children.Add);
            drawingGroup.Children.Add(innerCircleDrawing);
            drawingGroup.Children.Add(joystickDrawing);
            return new DrawingImage(drawingGroup);
        }
        private GeometryDrawing[] GetSpinnerDrawings(double imageDiameter, double spinnerStep, EngineStateSummary engineState)
        {
            // There is one point per spinner colour. Each point is shifted by the radius to make
            // it relative to the image origin, and each line runs from the centre to that point in
            // its own colour.
            Point[] spinnerPoints = CirclePointCalculator.GetSpinnerPoints(spinnerStep, imageDiameter, engineState.SpinnerColors.Length);
            var array = new GeometryDrawing[spinnerPoints.Length];
            var num = imageDiameter / 2.0;
            var start = new Point(num, num);
            for (var i = 0; i < spinnerPoints.Length; i++)
            {
                var spinnerPoint = spinnerPoints[i];
                spinnerPoint.X += num;
                spinnerPoint.Y += num;
                var solidColorBrush = new SolidColorBrush(ConvertColor(engineState.SpinnerColors[i]));
                solidColorBrush.Freeze();
                var pen = new Pen(solidColorBrush, 2.5);
                pen.Freeze();
                var geometry = new LineGeometry(start, spinnerPoint);
                var geometryDrawing = new GeometryDrawing(solidColorBrush, pen, geometry);
                geometryDrawing.Freeze();
                array[i] = geometryDrawing;
            }

            return array;
        }
        /// <summary>
        /// The first argument serves as both the x and y inset of the circle's bounding box;
        /// CreateDrawing passes 10 percent of the diameter.
        /// </summary>
        private GeometryDrawing GetInnerCircleDrawing(double spinnerDiameter, double innerCircleDiameter, EngineStateSummary engineState)
        {
            var solidColorBrush = new SolidColorBrush(ConvertColor(engineState.InnerCircleColor));
            solidColorBrush.Freeze();
            System.Windows.Media.EllipseGeometry geometry = new EllipseGeometry(new System.Windows.Rect(spinnerDiameter, spinnerDiameter, innerCircleDiameter, innerCircleDiameter));
            var pen = new Pen(solidColorBrush, 0.6);
            pen.Freeze();
            var geometryDrawing = new GeometryDrawing(solidColorBrush, pen, geometry);
            geometryDrawing.Freeze();
            return geometryDrawing;
        }
        private GeometryDrawing GetOuterCircleDrawing(double spinnerDiameter, EngineStateSummary engineState)
        {
            var geometry = new EllipseGeometry(new System.Windows.Rect(0.0, 0.0, spinnerDiameter, spinnerDiameter));
            var solidColorBrush = new SolidColorBrush(ConvertColor(engineState.OuterCircleColor));
            solidColorBrush.Freeze();
            var pen = new Pen(solidColorBrush, 0.6);
            pen.Freeze();
            var geometryDrawing = new GeometryDrawing(solidColorBrush, pen, geometry);
            geometryDrawing.Freeze();
            return geometryDrawing;
        }

        private GeometryDrawing GetJoystickDrawing(double spinnerDiameter, EngineStateSummary engineState)
        {
            // The text "P" is drawn as two pause bars rather than as a letter.
            if (engineState.Text == "P")
            {
                return GetPauseDrawing(spinnerDiameter, engineState);
            }

            return GetCachedTextInCircleDrawing(spinnerDiameter, engineState);
        }

        private GeometryDrawing GetPauseDrawing(double spinnerDiameter, EngineStateSummary engineState)
		{
			var solidColorBrush = new SolidColorBrush(ConvertColor(engineState.TextColor));
			solidColorBrush.Freeze();
			var pen = new Pen(solidColorBrush, 1.1);
			pen.Freeze();
			// The bars sit 2 units either side of the centre and reach a sixth of the diameter
			// above and below it. For a diameter of 20, they run from about y = 6.67 to y = 13.33
			// at x = 8 and x = 12.
			var num = spinnerDiameter*0.5;
			var num2 = spinnerDiameter*0.16666;
			var geometryGroup = new GeometryGroup();
			geometryGroup.Children.Add(new LineGeometry(new Point(num - 2.0, num - num2), new Point(num - 2.0, num + num2)));
			geometryGroup.Children.Add(new LineGeometry(new Point(num + 2.0, num - num2), new Point(num + 2.0, num + num2)));
			geometryGroup.Freeze();
			var geometryDrawing = new GeometryDrawing(solidColorBrush, pen, geometryGroup);
			geometryDrawing.Freeze();
			return geometryDrawing;
		}

		private GeometryDrawing GetCachedTextInCircleDrawing(double spinnerDiameter, EngineStateSummary engineState)
		{
			// On a miss, the text is laid out in Arial Black at a size chosen by its length. It is
			// centred on the image centre by subtracting half its measured width and height, then
			// frozen and stored for later calls.
			var cacheKey = new StatusIconCacheKey(engineState.Text, engineState.TextColor);
			var num = cachedDrawings.TryGet(cacheKey);
			if (num == null)
			{
				var solidColorBrush = new SolidColorBrush(ConvertColor(engineState.TextColor));
				solidColorBrush.Freeze();
				var pen = new Pen(solidColorBrush, 0.6);
				pen.Freeze();
				var num2 = spinnerDiameter*0.5;
				var geometry = new FormattedText(engineState.Text, System.Globalization.CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight, new Typeface("Arial Black"), CheckfontSizeText(engineState.Text), solidColorBrush);
				var geometry2 = geometry.BuildGeometry(new Point(num2 - geometry.Width*0.5, num2 - geometry.Height*0.5));
				geometry2.Freeze();
				num = new GeometryDrawing(solidColorBrush, pen, geometry2);
				num.Freeze();
				cachedDrawings.Add(cacheKey, num);
			}

			return num;
		}
		/// <summary>
		/// The font size shrinks with text length: 10 for one or two characters, 9 for three, 7 for
		/// four, and 6 for anything else, including empty text.
		/// </summary>
		private double CheckfontSizeText(string textEngine)
		{
			switch (textEngine.Length)
			{
				case 1:
				case 2:
					return 10.0;
				case 3:
					return 9.0;
				case 4:
					return 7.0;
			}

			return 6.0;
		}

		/// <summary>
		/// Copies the alpha, red, green and blue channels of the lightweight colour into a WPF
		/// colour.
		/// </summary>
		private System.Windows.Media.Color ConvertColor(LightweightColor color)
		{
			LightweightColor lightweightColor = color;
			byte alpha = lightweightColor.Alpha;
			lightweightColor = color;
			byte red = lightweightColor.Red;
			lightweightColor = color;

			return System.Windows.Media.Color.FromArgb(alpha, red, lightweightColor.Green, color.Blue);
		}

		private sealed class StatusIconCacheKey
		{
			public StatusIconCacheKey(string text, LightweightColor color)
			{
				this.color = color;
				this.text = text;
			}

			public override int GetHashCode()
			{
				// XORs the text and colour hashes, which agrees with Equals since that requires
				// both to match. The text must not be null here.
				return text.GetHashCode()^ color.GetHashCode();
			}

			public override bool Equals(object obj)
			{
				if (obj == null)
				{
					return false;
				}

				var statusIconCacheKey = obj as StatusIconCacheKey;
				if (statusIconCacheKey == null)
				{
					return false;
				}

				if (statusIconCacheKey.text.Equals(text))
				{
					return statusIconCacheKey.color.Equals(color);
				}

				return false;
			}

			private readonly string text;
			private readonly LightweightColor color;
		}
	}
}

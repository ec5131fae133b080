/*
 * Builds small frozen WPF DrawingImage icons for the runtime data overlay and keeps each one in a
 * single static dictionary. The icons are arrows, crosses, triangles, a filter funnel, a warning
 * badge and a data point marker. Each public getter builds a CachedDrawingKey from the colour and
 * drawing type, plus width and height for the sized arrows. It then returns the stored image, or
 * builds, freezes and stores a new one. Stroked line shapes go through getCachedImageWithGeometry
 * and filled polygons through getCachedImageWithFilledGeometry, while the warning and marker icons
 * assemble their own layered DrawingGroup.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using nCrunch.Common.Containers;
using nCrunch.Core;
using Point = System.Windows.Point;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
    /// <summary>
    /// All members are static, so one cache serves every caller. Nothing in this class removes
    /// entries, so each distinct key keeps its image once built.
    /// </summary>
    public class RdiOverlayDrawings
    {
        /// <summary>
        /// Part of every cache key, so different shapes in the same colour never share an entry.
        /// </summary>
        private enum DrawingType
        {
            NavigateToCallerArrow,
            NavigateToFrameArrow,
            NavigateToFrameCross,
            FrameCycleArrowForward,
            FrameCycleArrowBackward,
            Cross,
            Warning,
            DataPointMarkerArrow,
            FilterIcon
        }

        /// <summary>
        /// Value-style cache key: two keys are equal when colour, drawing type, width and height
        /// all match. The hash XORs the same four values, so equal keys hash alike.
        /// </summary>
        private class CachedDrawingKey
        {
            /// <summary>
            /// Width and height default to 0 for icons whose geometry is fixed, so those keys
            /// differ only by colour and type.
            /// </summary>
            public CachedDrawingKey(LightweightColor color, DrawingType drawingType, double width = 0, double height = 0)
            {
                Color = color;
                DrawingType = drawingType;
                Width = width;
                Height = height;
            }

            public double Width { get; }
            public double Height { get; }
            public LightweightColor Color { get; }
            public DrawingType DrawingType { get; }

            public override bool Equals(object obj)
            {
                var otherKey = obj as CachedDrawingKey;
                // Sizes compare exactly, so 10 and 10.0001 produce separate cache entries.
                return otherKey.Color == Color && otherKey.DrawingType == DrawingType && otherKey.Width == Width && otherKey.Height == Height;
            }

            public override int GetHashCode()
            {
                return Color.GetHashCode() ^ DrawingType.GetHashCode() ^ Width.GetHashCode() ^ Height.GetHashCode();
            }
        }

        /// <summary>
        /// Images are frozen before being stored here, so one instance can be handed to many
        /// elements and used from any thread.
        /// </summary>
        private static readonly Dictionary<CachedDrawingKey, DrawingImage> _cachedDrawings = new Dictionary<CachedDrawingKey, DrawingImage>();

        public static DrawingImage GetCross(LightweightColor color)
        {
            // Two diagonals across a 10 by 10 box, (0,0)-(10,10) and (10,0)-(0,10), stroked 3
            // units wide.
            return getCachedImageWithGeometry(new CachedDrawingKey(color, DrawingType.Cross), 3, new LineGeometry(new System.Windows.Point(0, 0), new System.Windows.Point(10, 10)), new LineGeometry(new System.Windows.Point(10, 0), new System.Windows.Point(0, 10)));
        }

        public static DrawingImage GetWarningIcon()
        {
            // The colour is fixed for this icon, so every call maps to the same single cache
            // entry.
            var key = new CachedDrawingKey(LightweightColor.Empty, DrawingType.Warning);
            var cachedImage = _cachedDrawings.TryGet(key);
            if (cachedImage != null)
                return cachedImage;

            // Yellow fill for the round badge. The border pen below uses the same brush, so the
            // ring and the fill are one colour.
            var backgroundColor = new LightweightColor(alpha: 255, red: 234, green: 234, blue: 0).ToWpfColor();

            var backgroundBrush = new SolidColorBrush(backgroundColor);
            backgroundBrush.Freeze();

            // A 14 by 14 circle with its bounding box at the origin.
            var backgroundShape = new EllipseGeometry(new Rect(0, 0, 14, 14));
            backgroundShape.Freeze();

            var borderPen = new Pen(backgroundBrush, 1);
            borderPen.Freeze();

            var background = new GeometryDrawing(backgroundBrush, borderPen, backgroundShape);
            background.Freeze();

            var warningColor = LightweightColor.Colors.Black.ToWpfColor();

            var foregroundBrush = new SolidColorBrush(warningColor);
            foregroundBrush.Freeze();

            var foregroundPen = new Pen(foregroundBrush, 1);
            foregroundPen.Freeze();

            var text = new FormattedText(
                "!",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Windows.FlowDirection.LeftToRight,
                new Typeface(new FontFamily("Candara Bold"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                12,
                foregroundBrush);

            // Turns the exclamation mark into outline geometry offset 5.5 units to the right
            // inside the circle. It is then filled and stroked black.
            var textGeometry = text.BuildGeometry(new Point(5.5, 0));
            textGeometry.Freeze();

            var foreground = new GeometryDrawing(foregroundBrush, foregroundPen, textGeometry);
            foreground.Freeze();

            // Children draw in order, so the text is painted over the circle.
            var iconDrawingGroup = new DrawingGroup
            {
                Children = {background, foreground}
            };
            iconDrawingGroup.Freeze();

            cachedImage = new DrawingImage(iconDrawingGroup);
            cachedImage.Freeze();

            _cachedDrawings[key] = cachedImage;
            return cachedImage;
        }

        public static DrawingImage GetBackwardNavigationArrow(LightweightColor color)
        {
            // Left-pointing arrow: a 16-unit shaft along y = 8 with two arms from the left end,
            // (0,9) to (10,0) and (0,7) to (10,16), stroked 3 wide.
            return getCachedImageWithGeometry(new CachedDrawingKey(color, DrawingType.NavigateToCallerArrow), 3, new LineGeometry(new System.Windows.Point(0, 8), new System.Windows.Point(16, 8)), new LineGeometry(new System.Windows.Point(0, 9), new System.Windows.Point(10.0, 0)), new LineGeometry(new System.Windows.Point(0, 7), new System.Windows.Point(10.0, 16)));
        }

        public static DrawingImage GetNavigateToFrameArrow(LightweightColor color, double width, double height)
        {
            // The arrowhead arms reach back by half the height. Example: width 20 and height 10
            // give arrowSize 5, a shaft (0,5)-(20,5), and arms from (20,5) to (15,0) and to
            // (15,10), pointing right.
            var arrowSize = height / 2;
            return getCachedImageWithGeometry(new CachedDrawingKey(color, DrawingType.NavigateToFrameArrow, width, height), 2, new LineGeometry(new System.Windows.Point(0, arrowSize), new System.Windows.Point(width, arrowSize)), new LineGeometry(new System.Windows.Point(width, arrowSize), new System.Windows.Point(width - arrowSize, 0)), new LineGeometry(new System.Windows.Point(width, arrowSize), new System.Windows.Point(width - arrowSize, height)));
        }

        public static DrawingImage GetNavigateToFrameCross(LightweightColor color, double width, double height)
        {
            // Same shaft as the arrow, but the two diagonals are centred on its right end and
            // extend arrowSize past width. With width 20 and height 10 they run (15,0)-(25,10) and
            // (15,10)-(25,0).
            var arrowSize = height / 2;
            return getCachedImageWithGeometry(new CachedDrawingKey(color, DrawingType.NavigateToFrameCross, width, height), 2, new LineGeometry(new System.Windows.Point(0, arrowSize), new System.Windows.Point(width, arrowSize)), new LineGeometry(new System.Windows.Point(width - arrowSize, 0), new System.Windows.Point(width + arrowSize, height)), new LineGeometry(new System.Windows.Point(width - arrowSize, height), new System.Windows.Point(width + arrowSize, 0)));
        }

        public static DrawingImage GetFrameCycleArrow(NavigationDirection direction, LightweightColor color)
        {
            // Forward and backward use distinct drawing types, so both triangles can be cached for
            // one colour. Forward points right, (0,0)-(5,4)-(0,8), and backward mirrors it to
            // point left.
            return getCachedImageWithFilledGeometry(new CachedDrawingKey(color, direction == NavigationDirection.Forwards ? DrawingType.FrameCycleArrowForward : DrawingType.FrameCycleArrowBackward), 2, direction == NavigationDirection.Forwards
                ? new System.Windows.Point[] {new Point(0, 0), new Point(5, 4), new Point(0, 8)}
                : new System.Windows.Point[] { new Point(5, 0), new Point(0, 4), new Point(5, 8) });
        }

        public static DrawingImage GetFilterIcon(LightweightColor color)
        {
            // Funnel outline: a top edge from x 0 to 10 narrowing to a 2-wide stem between x 4 and
            // 6. The last point repeats the first, though the figure is closed anyway.
            return getCachedImageWithFilledGeometry(new CachedDrawingKey(color, DrawingType.FilterIcon), 1, new System.Windows.Point[] { new Point(0, 0), new Point(4, 5), new Point(4, 10), new Point(6, 9), new Point(6, 5), new Point(10, 0), new Point(0, 0) });
        }

        /// <summary>
        /// Combines the lines into one GeometryGroup drawn with a single brush for both fill and
        /// pen. Lines enclose no area, so only the pen stroke of brushWidth shows.
        /// </summary>
        private static DrawingImage getCachedImageWithGeometry(CachedDrawingKey drawingKey, double brushWidth, params LineGeometry[] geometry)
        {
            var drawing = _cachedDrawings.TryGet(drawingKey);
            if (drawing != null)
                return drawing;

            // The brush is built from the key's own colour, so a cached image matches the key it
            // is stored under.
            var brush = new SolidColorBrush(Color.FromArgb(drawingKey.Color.Alpha, drawingKey.Color.Red, drawingKey.Color.Green, drawingKey.Color.Blue));
            brush.Freeze();

            var drawingGroup = new GeometryGroup();
            foreach (var group in geometry)
            {
                drawingGroup.Children.Add(group);
            }

            drawingGroup.Freeze();

            var pen = new Pen(brush, brushWidth);
            pen.Freeze();

            var stickFigure = new GeometryDrawing(brush, pen, drawingGroup);
            stickFigure.Freeze();

            drawing = new DrawingImage(stickFigure);
            drawing.Freeze();

            _cachedDrawings[drawingKey] = drawing;
            return drawing;
        }

        /// <summary>
        /// Builds one closed, filled polygon from points. points must hold at least one entry,
        /// since points[0] starts the figure.
        /// </summary>
        private static DrawingImage getCachedImageWithFilledGeometry(CachedDrawingKey drawingKey, double penWidth, System.Windows.Point[] points)
        {
            var drawing = _cachedDrawings.TryGet(drawingKey);
            if (drawing != null)
                return drawing;

            var brush = new SolidColorBrush(Color.FromArgb(drawingKey.Color.Alpha, drawingKey.Color.Red, drawingKey.Color.Green, drawingKey.Color.Blue));
            brush.Freeze();

            var pen = new Pen(brush, penWidth);
            pen.Freeze();

            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                // isFilled and isClosed are both true, so the last point joins back to the first
                // and the interior takes the brush.
                context.BeginFigure(points[0], true, true);
                // The remaining points become straight stroked segments. The first is skipped
                // because BeginFigure already placed it.
                context.PolyLineTo(points.Skip(1).ToArray(), true, true);
            }

            geometry.Freeze();

            var stickFigure = new GeometryDrawing(brush, pen, geometry);
            stickFigure.Freeze();

            drawing = new DrawingImage(stickFigure);
            drawing.Freeze();

            _cachedDrawings[drawingKey] = drawing;
            return drawing;
        }

        public static DrawingImage GetDataPointArrowMarker(LightweightColor color)
        {
            // Keyed by colour alone under DataPointMarkerArrow, so each colour builds this icon
            // once.
            var key = new CachedDrawingKey(color, DrawingType.DataPointMarkerArrow);
            var cachedImage = _cachedDrawings.TryGet(key);
            if (cachedImage != null)
                return cachedImage;

            var brush = new SolidColorBrush(Color.FromArgb(color.Alpha, color.Red, color.Green, color.Blue));
            brush.Freeze();

            var arrow = new GeometryGroup();
            // The two short lines cross near the top to form a small upward chevron spanning x 2
            // to 10. They are stroked 2.5 wide.
            arrow.Children.Add(new LineGeometry(new System.Windows.Point(2, 2), new System.Windows.Point(7, 0)));
            arrow.Children.Add(new LineGeometry(new System.Windows.Point(5, 0), new System.Windows.Point(10, 2)));
            arrow.Freeze();

            var arrowPen = new Pen(brush, 2.5);
            arrowPen.Freeze();

            var arrowArt = new GeometryDrawing(brush, arrowPen, arrow);
            arrowArt.Freeze();

            // A fully transparent colour (alpha 0), so the rectangle drawn with it paints nothing
            // visible.
            var whiteBrush = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
            whiteBrush.Freeze();

            // The 12 by 10 rectangle is drawn after the chevron and widens the icon's bounds to
            // that box, beyond the chevron alone.
            var markerShape = new RectangleGeometry(new Rect(0, 0, 12, 10));

            var whitePen = new Pen(whiteBrush, 0.6);
            whitePen.Freeze();

            var marker = new GeometryDrawing(whiteBrush, whitePen, markerShape);
            marker.Freeze();

            var iconDrawingGroup = new DrawingGroup
            {
                Children = {arrowArt, marker}
            };
            iconDrawingGroup.Freeze();

            cachedImage = new DrawingImage(iconDrawingGroup);
            cachedImage.Freeze();

            _cachedDrawings[key] = cachedImage;
            return cachedImage;
        }
    }
}

/*
 * Builds small vector icons for the runtime data inspection overlay and memoizes them in one
 * static dictionary. Keys combine colour, icon kind and, for the two icons that scale, width and
 * height. Each icon is either a set of stroked lines or a single closed, filled polygon, built by
 * one of two shared helpers. A few icons build their own drawing groups: the fixed-colour warning
 * icon and the data point marker. Every brush, pen, geometry and image is frozen before caching,
 * so the same read-only instance can be handed to any number of elements.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using nCrunch;
using nCrunch.Common.Containers;
using nCrunch.Core;
using nCrunch.Core.UI.Rdi;
using nCrunch.VSAddIn.WpfUI;

namespace nCrunch.VSAddIn.Shared.WpfUI.Rdi
{
    public class RdiOverlayDrawings
    {
        /// <summary>
        /// Shared by all callers for the process lifetime. Entries are added on first request and
        /// never removed, so each distinct colour and size combination stays cached.
        /// </summary>
        private static Dictionary<CachedDrawingKey, DrawingImage> _cachedDrawings = new Dictionary<CachedDrawingKey, DrawingImage>();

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
        /// Value-style key: two keys are equal when colour, kind, width and height all match. This
        /// lets a freshly built key find an image cached earlier.
        /// </summary>
        private class CachedDrawingKey
        {
            /// <summary>
            /// Width and height default to 0 for icons with fixed geometry, so those icons are
            /// keyed by colour and kind only.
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
                CachedDrawingKey rhs = obj as CachedDrawingKey;

                return rhs.Color == Color && rhs.DrawingType == DrawingType && rhs.Width == Width && rhs.Height == Height;
            }

            public override int GetHashCode()
            {
                // XOR of the four field hashes, consistent with Equals because equal keys have
                // equal fields.
                return Color.GetHashCode() ^ DrawingType.GetHashCode() ^ Width.GetHashCode() ^ Height.GetHashCode();
            }
        }

        public static DrawingImage GetCross(LightweightColor color)
        {
            // Two diagonals across a 10x10 box, stroked 3 wide, form an X.
            return getCachedImageWithGeometry(new CachedDrawingKey(color, DrawingType.Cross), 3,
                new LineGeometry(new Point(0, 0), new Point(10, 10)),
                new LineGeometry(new Point(10, 0), new Point(0, 10)));
        }

        public static DrawingImage GetWarningIcon()
        {
            // The warning icon has hard-coded colours, so the Empty colour just fills the colour
            // slot of the key and gives it one cache entry.
            CachedDrawingKey key = new CachedDrawingKey(LightweightColor.Empty, DrawingType.Warning);
            DrawingImage icon = _cachedDrawings.TryGet(key);

            if (icon != null)
                return icon;

            // Opaque yellow used both to fill the 14x14 circle and to outline it.
            SolidColorBrush triangleBrush = new SolidColorBrush(new LightweightColor(255, 0xEA, 0xEA, 0).ToWpfColor());
            triangleBrush.Freeze();

            EllipseGeometry backgroundGeometry = new EllipseGeometry(new Rect(0, 0, 14, 14));
            backgroundGeometry.Freeze();

            Pen outlinePen = new Pen(triangleBrush, 1);
            outlinePen.Freeze();

            GeometryDrawing backgroundGeometryDrawing = new GeometryDrawing(triangleBrush, outlinePen, backgroundGeometry);
            backgroundGeometryDrawing.Freeze();

            SolidColorBrush exclamationMarkBrush = new SolidColorBrush(LightweightColor.Colors.Black.ToWpfColor());
            exclamationMarkBrush.Freeze();

            Pen exclamationMarkPen = new Pen(exclamationMarkBrush, 1);
            exclamationMarkPen.Freeze();

            FormattedText exclamationMarkFormattedText = new FormattedText("!", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface(new FontFamily("Candara Bold"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), 12, exclamationMarkBrush);

            // Converts the "!" glyph into geometry placed at x 5.5, so it can be frozen and drawn
            // inside the circle as part of a drawing group.
            Geometry exclamationMarkGeometry = exclamationMarkFormattedText.BuildGeometry(new Point(5.5, 0));
            exclamationMarkGeometry.Freeze();

            GeometryDrawing exclamationMarkDrawing = new GeometryDrawing(exclamationMarkBrush, exclamationMarkPen, exclamationMarkGeometry);
            exclamationMarkDrawing.Freeze();

            // The circle comes first and the exclamation mark second, so the mark is painted on
            // top.
            DrawingGroup drawingGroup = new DrawingGroup
            {
                Children = { backgroundGeometryDrawing, exclamationMarkDrawing }
            };

            drawingGroup.Freeze();

            icon = new DrawingImage(drawingGroup);
            icon.Freeze();

            _cachedDrawings[key] = icon;

            return icon;
        }

        public static DrawingImage GetBackwardNavigationArrow(LightweightColor color)
        {
            // Left-pointing arrow: a 16-wide shaft at y 8, plus two strokes from the left end up
            // to (10,0) and down to (10,16) that make the head.
            return getCachedImageWithGeometry(new CachedDrawingKey(color, DrawingType.NavigateToCallerArrow), 3,
                new LineGeometry(new Point(0, 8), new Point(16, 8)),
                new LineGeometry(new Point(0, 9), new Point(10, 0)),
                new LineGeometry(new Point(0, 7), new Point(10, 16)));
        }

        public static DrawingImage GetNavigateToFrameArrow(LightweightColor color, double width, double height)
        {
            // The head's half-height also sets how far back the head strokes reach. With width 20
            // and height 10 the offset is 5: the shaft runs (0,5)-(20,5) and the head strokes go
            // from (20,5) to (15,0) and (15,10).
            double arrowOffset = height / 2;

            // Width and height are part of the key because the geometry depends on them, so each
            // size gets its own cached image.
            return getCachedImageWithGeometry(new CachedDrawingKey(color, DrawingType.NavigateToFrameArrow, width, height), 2,
                new LineGeometry(new Point(0, arrowOffset), new Point(width, arrowOffset)),
                new LineGeometry(new Point(width, arrowOffset), new Point(width - arrowOffset, 0)),
                new LineGeometry(new Point(width, arrowOffset), new Point(width - arrowOffset, height)));
        }

        public static DrawingImage GetNavigateToFrameCross(LightweightColor color, double width, double height)
        {
            double arrowOffset = height / 2;

            // The X is centred on the shaft's right end and reaches past it by the offset. With
            // width 20 and height 10 the strokes are (15,0)-(25,10) and (15,10)-(25,0), so the
            // image is 25 wide.
            return getCachedImageWithGeometry(new CachedDrawingKey(color, DrawingType.NavigateToFrameCross, width, height), 2,
                new LineGeometry(new Point(0, arrowOffset), new Point(width, arrowOffset)),
                new LineGeometry(new Point(width - arrowOffset, 0), new Point(width + arrowOffset, height)),
                new LineGeometry(new Point(width - arrowOffset, height), new Point(width + arrowOffset, 0)));
        }

        public static DrawingImage GetFrameCycleArrow(NavigationDirection direction, LightweightColor color)
        {
            return getCachedImageWithFilledGeometry(
                new CachedDrawingKey(color, direction == NavigationDirection.Forwards ? DrawingType.FrameCycleArrowForward : DrawingType.FrameCycleArrowBackward), 2,
                    direction == NavigationDirection.Forwards
                        ? new[] { new Point(0, 0), new Point(5, 4), new Point(0, 8) }
                        : new[] { new Point(5, 0), new Point(0, 4), new Point(5, 8) });
        }

        public static DrawingImage GetFilterIcon(LightweightColor color)
        {
            // Closed funnel outline. The last point repeats the first, and the figure is also
            // closed and filled by the helper.
            return getCachedImageWithFilledGeometry(new CachedDrawingKey(color, DrawingType.FilterIcon), 1, new[]
            {
                new Point(0, 0),
                new Point(4, 5),
                new Point(4, 10),
                new Point(6, 9),
                new Point(6, 5),
                new Point(10, 0),
                new Point(0, 0)
            });
        }

        /// <summary>
        /// Shared builder for line-based icons. It returns the cached image when the key is
        /// present. Otherwise it groups the given lines, strokes them with a pen of brushWidth in
        /// the key's colour, and freezes and stores the result.
        /// </summary>
        private static DrawingImage getCachedImageWithGeometry(CachedDrawingKey drawingKey, double brushWidth, params LineGeometry[] geometry)
        {
            DrawingImage cachedImage = _cachedDrawings.TryGet(drawingKey);

            if (cachedImage != null)
                return cachedImage;

            // The brush is rebuilt from the key's ARGB parts, so the cached image depends only on
            // the key.
            SolidColorBrush brush = new SolidColorBrush(Color.FromArgb(drawingKey.Color.Alpha, drawingKey.Color.Red, drawingKey.Color.Green, drawingKey.Color.Blue));
            brush.Freeze();

            GeometryGroup pathGeometry = new GeometryGroup();

            foreach (LineGeometry geometryPath in geometry)
                pathGeometry.Children.Add(geometryPath);

            // Children must be added before Freeze, because a frozen group can no longer be
            // changed.
            pathGeometry.Freeze();

            Pen pen = new Pen(brush, brushWidth);
            pen.Freeze();

            GeometryDrawing backingDrawing = new GeometryDrawing(brush, pen, pathGeometry);
            backingDrawing.Freeze();

            cachedImage = new DrawingImage(backingDrawing);
            cachedImage.Freeze();

            _cachedDrawings[drawingKey] = cachedImage;

            return cachedImage;
        }

        /// <summary>
        /// Shared builder for a single filled polygon. It needs at least one point, because
        /// points[0] starts the figure.
        /// </summary>
        private static DrawingImage getCachedImageWithFilledGeometry(CachedDrawingKey drawingKey, double penWidth, Point[] points)
        {
            DrawingImage cachedImage = _cachedDrawings.TryGet(drawingKey);

            if (cachedImage != null)
                return cachedImage;

            SolidColorBrush brush = new SolidColorBrush(Color.FromArgb(drawingKey.Color.Alpha, drawingKey.Color.Red, drawingKey.Color.Green, drawingKey.Color.Blue));
            brush.Freeze();

            Pen pen = new Pen(brush, penWidth);
            pen.Freeze();

            StreamGeometry geometry = new StreamGeometry();
            using (StreamGeometryContext context = geometry.Open())
            {
                // The start point begins a figure that is filled and closed, so the last point
                // joins back to the first without an explicit segment.
                context.BeginFigure(points[0], true, true);
                // The remaining points are added as one stroked polyline with smooth joins.
                context.PolyLineTo(points.Skip(1).ToArray(), true, true);
            }

            // The geometry is frozen only after the context is disposed, because the figure is
            // written into the StreamGeometry when the context closes.
            geometry.Freeze();

            GeometryDrawing backingDrawing = new GeometryDrawing(brush, pen, geometry);
            backingDrawing.Freeze();

            cachedImage = new DrawingImage(backingDrawing);
            cachedImage.Freeze();

            _cachedDrawings[drawingKey] = cachedImage;

            return cachedImage;
        }

        /// <summary>
        /// Builds its own drawing group instead of using the shared helper, because it adds a
        /// second, invisible drawing alongside the strokes.
        /// </summary>
        public static DrawingImage GetDataPointArrowMarker(LightweightColor color)
        {
            CachedDrawingKey key = new CachedDrawingKey(color, DrawingType.DataPointMarkerArrow);
            DrawingImage cachedImage = _cachedDrawings.TryGet(key);

            if (cachedImage != null)
                return cachedImage;

            SolidColorBrush brush = new SolidColorBrush(Color.FromArgb(color.Alpha, color.Red, color.Green, color.Blue));
            brush.Freeze();

            GeometryGroup pathGeometry = new GeometryGroup();

            // Two short overlapping strokes, rising from (2,2) to (7,0) and falling from (5,0) to
            // (10,2), form a flat caret 2 units high.
            pathGeometry.Children.Add(new LineGeometry(new Point(2, 2), new Point(7, 0)));
            pathGeometry.Children.Add(new LineGeometry(new Point(5, 0), new Point(10, 2)));

            pathGeometry.Freeze();

            Pen pen = new Pen(brush, 2.5);
            pen.Freeze();


            GeometryDrawing backingDrawing = new GeometryDrawing(brush, pen, pathGeometry);
            backingDrawing.Freeze();

            // Fully transparent colour for a rectangle that draws nothing visible.
            SolidColorBrush transparentBlack = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
            transparentBlack.Freeze();

            // The 12x10 rectangle sets the drawing's bounds, so the image is 12x10 rather than the
            // caret's own small extent. DrawingImage takes its size from those bounds.
            RectangleGeometry rectangleGeometry = new RectangleGeometry(new Rect(0, 0, 12, 10));

            Pen rectPen = new Pen(transparentBlack, 0.6);
            rectPen.Freeze();


            GeometryDrawing rectGeometryDrawing = new GeometryDrawing(transparentBlack, rectPen, rectangleGeometry);
            rectGeometryDrawing.Freeze();

            // The caret is listed first and the transparent rectangle second. The rectangle only
            // extends the group's bounds.
            DrawingGroup drawingGroup = new DrawingGroup
            {
                Children = { backingDrawing, rectGeometryDrawing }
            };

            drawingGroup.Freeze();

            cachedImage = new DrawingImage(drawingGroup);
            cachedImage.Freeze();

            _cachedDrawings[key] = cachedImage;

            return cachedImage;
        }
    }
}

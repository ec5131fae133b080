/*
 * Adds bracket lines to a marker's drawing group when the marker starts or ends a scope. A start
 * gets a top line across the full boundary width with a short downward tick at the right edge. An
 * end gets a bottom line with an upward tick. The lines go into the caller's group as a single
 * frozen drawing, and the caller freezes the group afterwards.
 */
using System.Windows;
using System.Windows.Media;

namespace nCrunch.VSAddIn.WpfUI.CoverageMarkers
{
    public static class ScopeDrawingHelper
    {
        public static void DrawScopeBrackets(MarkerDrawingSpecification specification, System.Windows.Media.DrawingGroup group)
        {
            // A marker that neither starts nor ends a scope leaves the group untouched.
            if (!specification.IsScopeStart && !specification.IsScopeEnd)
            {
                return;
            }

            var solidColorBrush = new SolidColorBrush(specification.BracketColor);
            solidColorBrush.Freeze();
            var pen = new Pen(solidColorBrush, 2.0);
            pen.Freeze();
            // The tick length is one sixth of the aligned height; for a boundary height of 15, the
            // aligned height is 12 and the tick is 2.
            var num = specification.AlignedBoundaryHeight/6;
            var boundaryWidth = specification.BoundaryWidth;
            var geometryGroup = new GeometryGroup();
            if (specification.IsScopeStart)
            {
                geometryGroup.Children.Add(new LineGeometry(new Point(0.0, 0.0), new Point(boundaryWidth, 0.0)));
                geometryGroup.Children.Add(new LineGeometry(new Point(boundaryWidth, 0.0), new Point(boundaryWidth, num)));
            }

            if (specification.IsScopeEnd)
            {
                // The bottom line sits one tick below the aligned height, at 14 in the example
                // above, and its tick rises back to 12.
                geometryGroup.Children.Add(new LineGeometry(new Point(0.0, specification.AlignedBoundaryHeight + num), new Point(boundaryWidth, specification.AlignedBoundaryHeight + num)));
                geometryGroup.Children.Add(new LineGeometry(new Point(boundaryWidth, specification.AlignedBoundaryHeight + num), new Point(boundaryWidth, specification.AlignedBoundaryHeight)));
            }

            geometryGroup.Freeze();
            var drawingItem = new GeometryDrawing(solidColorBrush, pen, geometryGroup);
            drawingItem.Freeze();
            // The group must still be unfrozen at this point, which is why callers freeze it only
            // after this call returns.
            group.Children.Add(drawingItem);
        }
    }
}

/*
 * Draws a crossed-circle marker. One circle and one diagonal line are combined into a single
 * geometry group, stroked in the primary color with a 2-unit pen, and followed by any scope
 * brackets.
 */
using System;
using nCrunch.Core.Configuration;
using System.Windows.Media;
using System.Windows;
using nCrunch.Common;

namespace nCrunch.VSAddIn.WpfUI.CoverageMarkers
{
    public class CrossedCircle : IMarkerStyle
    {
        public MarkerDrawing GetDrawing(MarkerDrawingSpecification specification)
        {
            // This value is the side of the circle's square bounding box: at height 16 it is
            // Floor(11.2) = 11, so the circle spans from 2 to 13 on both axes.
            var radius = (int)Math.Floor(specification.BoundaryHeight * 0.7);

            var brush = new SolidColorBrush(specification.Color.ToWpfColor());
            brush.Freeze();

            var geometryGroup = new GeometryGroup();

            // cross circle geometry
            var inset = 2d;
            var circleGeometry = new EllipseGeometry(new Rect(inset, inset, radius, radius));
            var crossMiddle1 = radius * 0.1;
            var crossMiddle2 = radius;
            geometryGroup.Children.Add(circleGeometry);
            // With the value 11, the diagonal runs from (1.1, 1.1) to (13, 13), crossing the
            // circle from top-left to bottom-right.
            geometryGroup.Children.Add(new LineGeometry(new Point(crossMiddle1, crossMiddle1), new Point(crossMiddle2 + inset, crossMiddle2 + inset)));
            geometryGroup.Freeze();

            // convert circle to image
            var pen = new Pen(brush, inset);
            pen.Freeze();
            // The fill is null, so only the outlines of the combined circle and line are drawn.
            var draw = new GeometryDrawing(null, pen, geometryGroup);
            draw.Freeze();

            var group = new DrawingGroup();
            group.Children.Add(draw);

            ScopeDrawingHelper.DrawScopeBrackets(specification, group);
            group.Freeze();

            return new MarkerDrawing(group);
        }
    }
}

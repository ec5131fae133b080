/*
 * Adds L-shaped scope brackets to a marker's group. Each bracket is a horizontal line across the
 * marker width plus a short vertical hook at the right edge. A scope start gets one at the top in
 * the open color, a scope end gets one at the bottom in the close color, and both can be added to
 * the same group. Heights come from AlignedBoundaryHeight, and every stroke uses the shared 2-unit
 * thickness.
 */
using System.Windows;
using System.Windows.Media;
using nCrunch.Common;

namespace nCrunch.VSAddIn.WpfUI.CoverageMarkers
{
    public static class ScopeDrawingHelper
    {
        /// <summary>
        /// Shared by every bracket line and by the offsets that keep lines inside the top edge.
        /// </summary>
        private static double _thickness = 2;

        public static void DrawScopeBrackets(MarkerDrawingSpecification specification, DrawingGroup group)
        {
            // With neither flag set, the group is left untouched.
            if(specification.IsScopeStart == false && specification.IsScopeEnd == false)
                return;

            // The hook is a sixth of the aligned height: boundary 20 at scale 0.8 gives 16, so the
            // hook is about 2.67 long.
            var hookLength = specification.AlignedBoundaryHeight / 6;
            var referenceWidth = specification.BoundaryWidth;

            if (specification.IsScopeStart)
            {
                // Start bracket: a line at y = 2 across the width and a hook at the right edge
                // from y = 1 down to hookLength + 2.
                group.Children.Add(drawBracket(specification.OpenBracketColor.ToWpfColor(), specification,
                    new LineGeometry(new Point(0, _thickness), new Point(referenceWidth, _thickness)),
                    new LineGeometry(new Point(referenceWidth, _thickness/2), new Point(referenceWidth, hookLength + _thickness))));
            }

            if (specification.IsScopeEnd)
            {
                // When EnvironmentHelper.IsRider is true, the end bracket sits inside the aligned
                // height: a line at height - 2 with its hook rising hookLength above it. The
                // return skips the other layout.
                if (EnvironmentHelper.IsRider)
                {
                    group.Children.Add(drawBracket(specification.CloseBracketColor.ToWpfColor(), specification,
                        new LineGeometry(new Point(0, specification.AlignedBoundaryHeight - _thickness), new Point(referenceWidth, specification.AlignedBoundaryHeight - _thickness)),
                        new LineGeometry(new Point(referenceWidth, specification.AlignedBoundaryHeight - hookLength - _thickness), new Point(referenceWidth, specification.AlignedBoundaryHeight - _thickness/2))));

                    return;
                }

                // Otherwise the end bracket lies below the aligned height: a line at height +
                // hookLength with a hook rising back to the height, so from about 18.67 to 16 when
                // the height is 16.
                group.Children.Add(drawBracket(specification.CloseBracketColor.ToWpfColor(), specification,
                    new LineGeometry(new Point(0, specification.AlignedBoundaryHeight + hookLength), new Point(referenceWidth, specification.AlignedBoundaryHeight + hookLength)),
                    new LineGeometry(new Point(referenceWidth, specification.AlignedBoundaryHeight + hookLength), new Point(referenceWidth, specification.AlignedBoundaryHeight))));
            }
        }

        /// <summary>
        /// Combines the given lines into one frozen geometry group stroked with a pen of the shared
        /// thickness; lines have no area, so the fill brush adds nothing visible.
        /// </summary>
        private static GeometryDrawing drawBracket(Color bracketColor, MarkerDrawingSpecification specification, params LineGeometry[] geometry)
        {
            var brush = new SolidColorBrush(bracketColor);
            brush.Freeze();

            var pen = new Pen(brush, _thickness);
            pen.Freeze();

            GeometryGroup group = new GeometryGroup();

            foreach(var item in geometry)
                group.Children.Add(item);

            group.Freeze();

            var draw = new GeometryDrawing(brush,pen,group);
            draw.Freeze();

            return draw;
        }
    }
}

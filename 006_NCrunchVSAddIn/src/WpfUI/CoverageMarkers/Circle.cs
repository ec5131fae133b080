/*
 * Draws a circular coverage marker as a frozen WPF drawing. It draws a thin ring in the primary
 * color, an optional horizontal nib to the left, and a 1-unit outline in the secondary color on
 * top, then adds any scope brackets from ScopeDrawingHelper. Subclasses change only the two
 * virtual properties, so the size ratio and the nib are the only things that vary. All geometry
 * comes from the specification's boundary height and width.
 */
using System;
using System.Windows;
using System.Windows.Media;
using nCrunch.Core.Configuration;

namespace nCrunch.VSAddIn.WpfUI.CoverageMarkers
{
    public class Circle : IMarkerStyle
    {
        /// <summary>
        /// Fraction of BoundaryHeight used as the circle's diameter before flooring to a whole
        /// number.
        /// </summary>
        protected virtual double CircleWidth => 0.47;
        protected virtual bool HasNib => false;

        public MarkerDrawing GetDrawing(MarkerDrawingSpecification specification)
        {
            var boundingBoxInset = 1.0;
            
            var fillBrush = new SolidColorBrush(specification.Color.ToWpfColor());
            // Freezing makes each Freezable immutable, which lets the finished drawing be cached
            // by the factory and shared.
            fillBrush.Freeze();
            var lineBrush = new SolidColorBrush(specification.SecondaryColor.ToWpfColor());
            lineBrush.Freeze();

            // The diameter is floored to whole units. Height 16 gives Floor(7.52) = 7, and width
            // 12 then centers the circle at x = (12 - 7) / 2 = 2.5, or 3.5 when HasNib shifts it
            // one unit right.
            var circleSize = (int)(Math.Floor(specification.BoundaryHeight * CircleWidth));

            // circle geometry
            var circleXPos = ((specification.BoundaryWidth - circleSize) / 2) + (HasNib?1:0);
            var circleYPos = boundingBoxInset;
            var circleGeometry = new EllipseGeometry(new Rect(circleXPos, circleYPos, circleSize, circleSize));
            
            // background color fill
            var pen = new Pen(fillBrush, boundingBoxInset/2);
            pen.Freeze();
            // The fill is null and only the stroke is drawn, half the inset wide, so the primary
            // color forms a ring and the inside of the circle stays transparent.
            var backgroundFill = new GeometryDrawing(null, pen, circleGeometry);
            backgroundFill.Freeze();

            GeometryDrawing nibFill = null;
            if (HasNib)
            {
                // The width left beside the circle only decides whether a nib is drawn. When more
                // than one unit remains, the nib gets a fixed length and runs from x = 0 to x = 1
                // + 3 = 4.
                var nibWidth = specification.BoundaryWidth - (circleSize + circleYPos);
                if (nibWidth > 1.0)
                {
                    nibWidth = 3.0;

                    var midY = (circleSize + circleYPos)/2;
                    var nibGeometry = new LineGeometry(new Point(0, midY), new Point(circleYPos+nibWidth, midY));
                    pen = new Pen(lineBrush, 1.0);
                    pen.Freeze();
                    nibFill = new GeometryDrawing(null, pen, nibGeometry);
                    nibFill.Freeze();
                }
            }

            // line fill around outside of circle
            pen = new Pen(lineBrush, 1.0);
            pen.Freeze();
            // The outline is added after the ring and the nib, so it paints over both, because a
            // DrawingGroup renders its children in insertion order.
            var lineFill = new GeometryDrawing(null, pen, circleGeometry);
            lineFill.Freeze();

            var group = new DrawingGroup();
            group.Children.Add(backgroundFill);
            if (nibFill != null)
                group.Children.Add(nibFill);

            group.Children.Add(lineFill);

            // Brackets are appended before Freeze, because a frozen group can't take more
            // children.
            ScopeDrawingHelper.DrawScopeBrackets(specification, group);

            group.Freeze();

            return new MarkerDrawing(group);
        }
    }
}

/*
 * Draws a vertical line marker: a full-height 2-unit line in the primary color, a shorter line in
 * the secondary color at the same x over it, then any scope brackets.
 */
using nCrunch.Core.Configuration;
using System.Windows.Media;
using System.Windows;

namespace nCrunch.VSAddIn.WpfUI.CoverageMarkers
{
    public class VerticalLine : IMarkerStyle
    {
        public MarkerDrawing GetDrawing(MarkerDrawingSpecification specification)
        {
            var brush = new SolidColorBrush(specification.Color.ToWpfColor());
            brush.Freeze();

            // x position of both lines; height 20 gives 20 * 0.45 / 2 = 4.5.
            var size = (specification.BoundaryHeight*0.45/2);
            int yPos = 0;
            double fullSize = specification.BoundaryHeight;

            var outsideLine = new LineGeometry(new Point(size, yPos), new Point(size, yPos + fullSize));
            var pen = new Pen(brush, 2.0);
            pen.Freeze();
            var outsideRectangle = new GeometryDrawing(brush, pen, outsideLine);
            outsideRectangle.Freeze();

            var svg2Brush = new SolidColorBrush(specification.SecondaryColor.ToWpfColor());
            svg2Brush.Freeze();
            // The inner line runs from 15% to 70% of the height, 3 to 14 at height 20, so the
            // primary color shows above and below it.
            var insideRectangle = new LineGeometry(new Point(size, yPos + (specification.BoundaryHeight * 0.15)), new Point(size, yPos + (fullSize * 0.7)));
            var svg2Pen = new Pen(svg2Brush, 2.0);
            svg2Pen.Freeze();
            var insideSquare = new GeometryDrawing(svg2Brush, svg2Pen, insideRectangle);
            insideSquare.Freeze();

            var rectangles = new DrawingGroup();
            // The secondary line is added second, so it paints over the full-height line.
            rectangles.Children.Add(outsideRectangle);
            rectangles.Children.Add(insideSquare);

            ScopeDrawingHelper.DrawScopeBrackets(specification, rectangles);

            rectangles.Freeze();

            return new MarkerDrawing(rectangles);
        }
    }
}

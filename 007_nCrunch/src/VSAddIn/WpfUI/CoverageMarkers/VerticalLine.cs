/*
 * Draws the vertical-line coverage marker. It builds a full-height line in the main colour with a
 * shorter line in the secondary colour over it, both 2 units wide, then adds any scope brackets.
 * The result is returned as a frozen group in a MarkerDrawing.
 */
using System.Windows;
using System.Windows.Media;

namespace nCrunch.VSAddIn.WpfUI.CoverageMarkers
{
    public class VerticalLine : IMarkerStyle
    {
        public MarkerDrawing GetDrawing( MarkerDrawingSpecification specification )
        {
            var colorBrush = new SolidColorBrush( specification.Color.ToWpfColor() );
            colorBrush.Freeze();

            // Horizontal position of both lines; a boundary height of 20 puts them at x 4.5.
            var lineOffset = specification.BoundaryHeight*0.45/2;

            var line = new LineGeometry( new Point( lineOffset, 0 ), new Point( lineOffset, specification.BoundaryHeight ) );
            var pen = new Pen( colorBrush, 2 );
            pen.Freeze();
            var geometry = new GeometryDrawing( colorBrush, pen, line );
            geometry.Freeze();

            var secondaryColorBrush = new SolidColorBrush( specification.SecondaryColor.ToWpfColor() );
            secondaryColorBrush.Freeze();

            // The inner line runs from 15% to 70% of the height, 3 to 14 for a height of 20, and
            // is added after the outer line so it paints over it.
            var innerLine = new LineGeometry( new Point( lineOffset, specification.BoundaryHeight*0.15 ), new Point( lineOffset, specification.BoundaryHeight*0.7 ) );
            var innerPen = new Pen( secondaryColorBrush, 2 );
            innerPen.Freeze();
            var innerGeometry = new GeometryDrawing( secondaryColorBrush, innerPen, innerLine );
            innerGeometry.Freeze();

            var group = new DrawingGroup();
            group.Children.Add( geometry );
            group.Children.Add( innerGeometry );

            ScopeDrawingHelper.DrawScopeBrackets( specification, group );

            group.Freeze();

            return new MarkerDrawing( group );
        }
    }
}

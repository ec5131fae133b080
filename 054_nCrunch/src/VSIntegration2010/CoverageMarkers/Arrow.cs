/*
 * Builds a frozen arrowhead coverage marker: two lines run from the top and bottom left corners to
 * a shared point at the right middle. The arrow is 45% of the boundary height and is stroked 3
 * units wide.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace nCrunch.VSIntegration2010.CoverageMarkers
{
	public class Arrow : IMarkerStyle
	{
		public MarkerDrawing GetDrawing( MarkerDrawingSpecification specification )
		{
			var brush = new SolidColorBrush( specification.Color );
			brush.Freeze();

			double size = specification.BoundaryHeight * 0.45;
			int middle = ( int ) Math.Floor( size * 0.5 );

			var geometry = new GeometryGroup();
			geometry.Children.Add( new LineGeometry( new Point( 0, 0 ), new Point( size, middle ) ) );
			geometry.Children.Add( new LineGeometry( new Point( 0, size ), new Point( size, middle ) ) );
			geometry.Freeze();

			var pen = new Pen( brush, 3 );
			pen.Freeze();

			var drawing = new GeometryDrawing( brush, pen, geometry );
			drawing.Freeze();

			// The vertical offset roughly centres the arrow: a height of 20 gives size 9 and an
			// offset of 10 - 6.3 = 3.7.
			return new MarkerDrawing( drawing, 0, specification.BoundaryHeight / 2d - size * 0.7 );
		}
	}
}

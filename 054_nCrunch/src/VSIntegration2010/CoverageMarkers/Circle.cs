/*
 * Draws a ring-style coverage marker: a filled circle in the primary colour with a smaller filled
 * circle in the secondary colour on top. Both are combined in one frozen drawing group. Subclasses
 * can override CircleWidth to set the diameter as a fraction of the boundary height.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace nCrunch.VSIntegration2010.CoverageMarkers
{
	public class Circle : IMarkerStyle
	{
		protected virtual double CircleWidth
		{
			get { return 0.5d; }
		}

		public MarkerDrawing GetDrawing( MarkerDrawingSpecification specification )
		{
			int diameter = ( int ) Math.Floor( specification.BoundaryHeight * CircleWidth );

			// With height 20 and width 0.5, the diameter is 10. The vertical offset of 5 centres
			// it in the height, and the horizontal offset of 0 centres it in a column half the
			// height wide.
			double iDiffVertical = specification.BoundaryHeight / 2d - diameter / 2d;
			double iDiffHorizontal = specification.BoundaryHeight * 0.5d / 2d - diameter / 2d;

			var g1 = new SolidColorBrush( specification.Color );
			g1.Freeze();

			var g2 = new SolidColorBrush( specification.SecondaryColor );
			g2.Freeze();

			var g3 = new EllipseGeometry( new Rect( iDiffHorizontal, iDiffVertical, diameter, diameter ) );

			// The inset is 15% on each side, so the inner diameter is 70%: a diameter of 10 gives
			// an inset of 1.5 and an inner diameter of 7.
			double innerdiff = diameter * 0.15d;

			double val = diameter - ( innerdiff * 2 );
			var g4 = new EllipseGeometry( new Rect( iDiffHorizontal + innerdiff, iDiffVertical + innerdiff, val, val ) );

			var g5 = new Pen( g1, 0.6d );
			g5.Freeze();

			var geometryDrawing = new GeometryDrawing( g1, g5, g3 );
			geometryDrawing.Freeze();

			var g7 = new Pen( g2, 0.6d );
			g5.Freeze();

			var geometryDrawing2 = new GeometryDrawing( g2, g7, g4 );
			geometryDrawing2.Freeze();

			var drawingGroup = new DrawingGroup();
			// The outer circle is added first, so the inner one is drawn over it.
			drawingGroup.Children.Add( geometryDrawing );
			drawingGroup.Children.Add( geometryDrawing2 );

			drawingGroup.Freeze();

			return new MarkerDrawing( drawingGroup, 0, 0 );
		}
	}
}

/*
 * Draws an unfilled circle outline with one diagonal slash inside it, both stroked 2 pixels wide,
 * then adds scope brackets and freezes the group.
 */
using System;
using System.Windows;
using System.Windows.Media;
using nCrunch.Core;

namespace nCrunch.VSAddIn.WpfUI.CoverageMarkers
{
	public class CrossedCircle : IMarkerStyle
	{
		public MarkerDrawing GetDrawing(MarkerDrawingSpecification specification)
		{
			var size = (int) Math.Floor(specification.BoundaryHeight*0.7);

			var primaryBrush = new SolidColorBrush(specification.Color.ToWpfColor());
			primaryBrush.Freeze();

			var geometry = new GeometryGroup();
			
			var circle = new EllipseGeometry(new Rect(0, 0, size, size));
			// The slash runs from 10% to 90% of the circle's box. For BoundaryHeight 20 the size
			// is 14, so the slash goes from (1.4, 1.4) to (12.6, 12.6).
			var crossMargin = size*0.1;
			var crossSize = size*0.9;
			
			geometry.Children.Add(circle);
			geometry.Children.Add(new LineGeometry(new Point(crossMargin, crossMargin), new Point(crossSize, crossSize)));
			
			geometry.Freeze();

			var pen = new Pen(primaryBrush, 2);
			pen.Freeze();
			var geometryDrawing = new GeometryDrawing(null, pen, geometry);
			geometryDrawing.Freeze();

			var drawingGroup = new DrawingGroup();
			drawingGroup.Children.Add(geometryDrawing);

			ScopeDrawingHelper.DrawScopeBrackets(specification, drawingGroup);

			drawingGroup.Freeze();

			return new MarkerDrawing(drawingGroup);
		}
	}
}

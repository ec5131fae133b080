/*
 * Draws an X from the two 3-pixel diagonals of a lineWidth square at the left edge, shifted down
 * by yOffset, then adds scope brackets and freezes the group.
 */
using System;
using System.Windows;
using System.Windows.Media;
using nCrunch.Core;

namespace nCrunch.VSAddIn.WpfUI.CoverageMarkers
{
	public class Cross : IMarkerStyle
	{
		public MarkerDrawing GetDrawing(MarkerDrawingSpecification specification)
		{
			var primaryBrush = new SolidColorBrush(specification.Color.ToWpfColor());
			primaryBrush.Freeze();
			// lineWidth is floored to whole pixels. BoundaryHeight 20 gives 9 and yOffset 10 - 6.3
			// = 3.7, so the X spans y 3.7 to 12.7.
			var lineWidth = (int) Math.Floor(specification.BoundaryHeight * 0.45);
			var yOffset = specification.BoundaryHeight / 2 - lineWidth * 0.7;

			var geometry = new GeometryGroup();
			geometry.Children.Add(new LineGeometry(new Point(0, yOffset), new Point(lineWidth, yOffset + lineWidth)));
			geometry.Children.Add(new LineGeometry(new Point(lineWidth, yOffset), new Point(0, yOffset + lineWidth)));
			geometry.Freeze();

			var pen = new Pen(primaryBrush, 3);
			pen.Freeze();
			var geometryDrawing = new GeometryDrawing(primaryBrush, pen, geometry);
			geometryDrawing.Freeze();

			var drawingGroup = new DrawingGroup();
			drawingGroup.Children.Add(geometryDrawing);

			ScopeDrawingHelper.DrawScopeBrackets(specification, drawingGroup);

			drawingGroup.Freeze();

			return new MarkerDrawing(drawingGroup);
		}
	}
}

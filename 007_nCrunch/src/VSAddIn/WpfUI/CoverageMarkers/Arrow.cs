/*
 * Draws a right-pointing chevron as two 3-pixel strokes. Both start at the left edge, one at
 * yOffset and one at yOffset plus arrowWidth, and meet at x = arrowWidth. Scope brackets are
 * added, and the group is frozen so the factory can cache and share it.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using nCrunch.Core;

namespace nCrunch.VSAddIn.WpfUI.CoverageMarkers
{
	public class Arrow : IMarkerStyle
	{
		public MarkerDrawing GetDrawing(MarkerDrawingSpecification specification)
		{
			var primaryBrush = new SolidColorBrush(specification.Color.ToWpfColor());
			primaryBrush.Freeze();
			var arrowWidth = specification.BoundaryHeight * 0.45;
			// For BoundaryHeight 20: arrowWidth is 9, yOffset is 10 - 6.3 = 3.7, and innerY is
			// floor(4.5) + 3.7 = 7.7, truncated to 7.
			var yOffset = specification.BoundaryHeight/2 - arrowWidth*0.7;
			var innerY = (int) (Math.Floor(arrowWidth*0.5) + yOffset);
						
			var geometry = new GeometryGroup();
			geometry.Children.Add(new LineGeometry(new Point(0, yOffset), new Point(arrowWidth, innerY)));
			geometry.Children.Add(new LineGeometry(new Point(0, yOffset + arrowWidth), new Point(arrowWidth, innerY)));		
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

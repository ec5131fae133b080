/*
 * Draws a filled circle in the primary colour with a smaller concentric circle in the secondary
 * colour inside it, then appends scope brackets and freezes the group for reuse.
 */
using System;
using System.Windows;
using System.Windows.Media;
using nCrunch.Core;

namespace nCrunch.VSAddIn.WpfUI.CoverageMarkers
{
	public class Circle : IMarkerStyle
	{
		/// <summary>
		/// Fraction of BoundaryHeight used as the outer diameter; it is virtual so a derived style
		/// can change the size while reusing the rest of the drawing.
		/// </summary>
		protected virtual double CircleWidth => 0.50;

		public MarkerDrawing GetDrawing(MarkerDrawingSpecification specification)
		{
			// For BoundaryHeight 20: the diameter floors to 10, yOffset 5 centres it vertically,
			// and xOffset is 20*0.5/2 - 5 = 0.
			var circleDiameter = (int) Math.Floor(specification.BoundaryHeight*CircleWidth);
			var yOffset = specification.BoundaryHeight/2 - circleDiameter/2.0;
			var xOffset = specification.BoundaryHeight*0.5/2 - circleDiameter/2.0;

			var primaryBrush = new SolidColorBrush(specification.Color.ToWpfColor());
			primaryBrush.Freeze();

			var secondaryBrush = new SolidColorBrush(specification.SecondaryColor.ToWpfColor());
			secondaryBrush.Freeze();

			var primaryCircle = new EllipseGeometry(new Rect(xOffset, yOffset, circleDiameter, circleDiameter));

			const double secondaryOffset = 0.15;
			// The inner circle is inset by 15% of the diameter on every side, so diameter 10 gives
			// an inset of 1.5 and an inner diameter of 7.
			var secondaryPlacement = circleDiameter*secondaryOffset;
			var secondaryDiameter = circleDiameter - secondaryPlacement*2;

			var secondaryCircle = new EllipseGeometry(
				new Rect(xOffset + secondaryPlacement, yOffset + secondaryPlacement, secondaryDiameter, secondaryDiameter));
			
			var primaryPen = new Pen(primaryBrush, 0.6);
			primaryPen.Freeze();
			var primaryGeometryDrawing = new GeometryDrawing(primaryBrush, primaryPen, primaryCircle);
			primaryGeometryDrawing.Freeze();

			var secondaryPen = new Pen(secondaryBrush, 0.6);
			primaryPen.Freeze();
			var secondaryGeometryDrawing = new GeometryDrawing(secondaryBrush, secondaryPen, secondaryCircle);
			secondaryGeometryDrawing.Freeze();

			var drawingGroup = new DrawingGroup();
			drawingGroup.Children.Add(primaryGeometryDrawing);
			drawingGroup.Children.Add(secondaryGeometryDrawing);
			
			ScopeDrawingHelper.DrawScopeBrackets(specification, drawingGroup);

			drawingGroup.Freeze();

			return new MarkerDrawing(drawingGroup);
		}
	}
}

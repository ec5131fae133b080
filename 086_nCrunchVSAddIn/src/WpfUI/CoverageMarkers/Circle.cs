/*
 * Draws a ringed-dot coverage marker: a filled circle in the primary colour, with a smaller circle
 * in the secondary colour inset inside it, plus scope brackets. Subclasses can change the size by
 * overriding CircleWidth.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace nCrunch.VSAddIn.WpfUI.CoverageMarkers
{
    public partial class Circle : IMarkerStyle
    {
        /// <summary>
        /// Fraction of BoundaryHeight used as the outer diameter before flooring to a whole number.
        /// </summary>
        protected virtual double CircleWidth
        {
            get { return 0.5; }
        }

        public MarkerDrawing GetDrawing(MarkerDrawingSpecification specification)
        {
            // For BoundaryHeight 20 the diameter is 10, the top margin is 10 − 5 = 5 and the left
            // margin is 5 − 5 = 0. The circle is therefore centred vertically, and horizontally
            // within a column half the boundary height wide.
            var diameter = (int)Math.Floor(specification.BoundaryHeight * CircleWidth);

            var circleCentreMargin = specification.BoundaryHeight/2 - diameter/2d;
            var circleCentreMarginLeft = specification.BoundaryHeight * 0.5 / 2 - diameter / 2d;

            var primaryColour = new SolidColorBrush(specification.Color);
            primaryColour.Freeze();

            // The inset is 15% of the diameter on each side, so diameter 10 gives an inset of 1.5
            // and an inner diameter of 7.
            var secondaryCircleWidth = diameter * 0.15;
            var secondaryCircleDiameter = diameter - secondaryCircleWidth * 2;

            var secondaryColour = new SolidColorBrush(specification.SecondaryColor);
            secondaryColour.Freeze();

            var primaryCircle = new EllipseGeometry(new Rect(circleCentreMarginLeft, circleCentreMargin, diameter, diameter));
            var secondaryCircle = new EllipseGeometry(new Rect(circleCentreMarginLeft + secondaryCircleWidth, circleCentreMargin + secondaryCircleWidth, secondaryCircleDiameter, secondaryCircleDiameter));

            var primaryPen = new Pen(primaryColour, 0.6);
            primaryPen.Freeze();
            var primaryDrawing = new GeometryDrawing(primaryColour, primaryPen, primaryCircle);
            primaryDrawing.Freeze();

            var secondaryPen = new Pen(secondaryColour, 0.6);
            primaryPen.Freeze();
            var secondaryDrawing = new GeometryDrawing(secondaryColour, secondaryPen, secondaryCircle);
            secondaryDrawing.Freeze();

            var image = new DrawingGroup();
            image.Children.Add(primaryDrawing);
            image.Children.Add(secondaryDrawing);
            ScopeDrawingHelper.DrawScopeBrackets(specification, image);
            image.Freeze();
            // Both margins are zero because the circle's offsets are already built into its
            // rectangle.
            return new MarkerDrawing(image, 0, 0);
        }
    }
}

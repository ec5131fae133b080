/*
 * Builds a rectangle marker with a primary-colour outer rectangle about 40 percent as wide and 60
 * percent as tall as the boundary height, centred vertically. An inset secondary-colour rectangle
 * sits inside it, and any scope brackets are added on top.
 */
using System;
using System.Windows.Media;

namespace nCrunch.VSAddIn.WpfUI.CoverageMarkers
{
    public class Rectangle : IMarkerStyle
    {
        public MarkerDrawing GetDrawing(MarkerDrawingSpecification specification)
        {
            // Sizes are floored to whole units. For a height of 20, the width is 8, the height is
            // 12, and the top is 20/2 - 6 = 4.
            var num = (int)Math.Floor(specification.BoundaryHeight*0.4);
            var num2 = (int)Math.Floor(specification.BoundaryHeight*0.6);
            var num3 = specification.BoundaryHeight/2 - num2/2.0;
            var solidColorBrush = new SolidColorBrush(specification.Color);
            solidColorBrush.Freeze();
            var solidColorBrush2 = new SolidColorBrush(specification.SecondaryColor);
            solidColorBrush.Freeze();
            var geometry = new RectangleGeometry(new System.Windows.Rect(0.0, num3, num, num2));
            // The inner rectangle is inset 15 percent on each side, which leaves 70 percent of the
            // outer width and height.
            var geometry2 = new RectangleGeometry(new System.Windows.Rect(num*0.15, num3 + num2*0.15, num*0.7, num2*0.7));
            var pen = new Pen(solidColorBrush, 0.6);
            pen.Freeze();
            var item = new GeometryDrawing(solidColorBrush, pen, geometry);
            item.Freeze();
            var pen2 = new Pen(solidColorBrush2, 0.6);
            pen.Freeze();
            var item2 = new GeometryDrawing(solidColorBrush2, pen2, geometry2);
            item.Freeze();
            var drawingGroup = new System.Windows.Media.DrawingGroup();
            drawingGroup.Children.Add(item);
            drawingGroup.Children.Add(item2);
            // Brackets are added after both rectangles so they draw over them.
            ScopeDrawingHelper.DrawScopeBrackets(specification, drawingGroup);
            drawingGroup.Freeze();
            // The second argument is 7.5 percent of the boundary height, for example 1.5 for a
            // height of 20, and the third argument is zero.
            return new MarkerDrawing(drawingGroup, specification.BoundaryHeight*0.075, 0.0);
        }
    }
}

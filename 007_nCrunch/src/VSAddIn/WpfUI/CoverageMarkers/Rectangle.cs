/*
 * Draws the rectangle coverage marker. It builds an outer rectangle in the main colour and a
 * smaller rectangle in the secondary colour inset inside it, both sized from the boundary height.
 * It then adds any scope brackets from ScopeDrawingHelper and returns the frozen DrawingGroup
 * wrapped in a MarkerDrawing.
 */
using System;
using System.Windows.Media;

namespace nCrunch.VSAddIn.WpfUI.CoverageMarkers
{
    public class Rectangle : IMarkerStyle
    {
        public MarkerDrawing GetDrawing( MarkerDrawingSpecification specification )
        {
            // Sizes are truncated to whole units; for a boundary height of 20 the rectangle is 8
            // wide and 12 tall, with its top at 10 - 6 = 4 so it sits centred vertically.
            var rectangleWidth = (int)Math.Floor( specification.BoundaryHeight*0.4 );
            var rectangleHeight = (int)Math.Floor( specification.BoundaryHeight*0.6 );
            var rectangleYPos = specification.BoundaryHeight/2 - rectangleHeight/2d;
            var colorBrush = new SolidColorBrush( specification.Color.ToWpfColor() );
            colorBrush.Freeze();

            // A boundary height of 20 gives a left edge at 1.5.
            var leftPos = specification.BoundaryHeight*0.075;

            var rect = new RectangleGeometry( new System.Windows.Rect( leftPos, rectangleYPos, rectangleWidth, rectangleHeight ) );
            var innerBrush = new SolidColorBrush( specification.SecondaryColor.ToWpfColor() );
            colorBrush.Freeze();

            // The inner rectangle is 70% of each dimension and inset 15% on each side; for the 8
            // by 12 case it is 5.6 by 8.4 at (2.7, 5.8).
            var innerRect = new RectangleGeometry( new System.Windows.Rect( leftPos + rectangleWidth*0.15, rectangleYPos + rectangleHeight*0.15, rectangleWidth*0.7, rectangleHeight*0.7 ) );
            var edgePen = new Pen( colorBrush, 0.6 );
            edgePen.Freeze();
            var drawing = new GeometryDrawing( colorBrush, edgePen, rect );
            drawing.Freeze();

            var innerPen = new Pen( innerBrush, 0.6 );
            edgePen.Freeze();
            var innerDrawing = new GeometryDrawing( innerBrush, innerPen, innerRect );
            drawing.Freeze();

            // The outer drawing is added first so the inner rectangle paints on top of it.
            var group = new DrawingGroup();
            group.Children.Add( drawing );
            group.Children.Add( innerDrawing );

            // Brackets must be added before the group is frozen, because a frozen group's children
            // can no longer change.
            ScopeDrawingHelper.DrawScopeBrackets( specification, group );

            group.Freeze();

            return new MarkerDrawing( group );
        }
    }
}
